using System;

namespace Cyrivel.Core.Logics.Integration
{
    /// <summary>
    /// Marks an integration method with the integration, action and API schema it serves, so that
    /// the method can be found from those codes. The codes come from IntegrationConfig.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false, Inherited = false)]
    public class IntegratedApiMethodAttribute : Attribute
    {
        public string IntegrationCode { get; }
        public string ActionCode { get; }
        public string ApiSchemaCode { get; }
        public string SchemaType { get; }

        public IntegratedApiMethodAttribute(string integrationCode, string actionCode, string apiSchemaCode, string schemaType)
        {
            IntegrationCode = integrationCode;
            ActionCode = actionCode;
            ApiSchemaCode = apiSchemaCode;
            SchemaType = schemaType;
        }
    }

    /// <summary>
    /// The codes of each integrated API method: which integration it belongs to, which action it
    /// performs, and the schema of the payload it takes.
    /// </summary>
    public static class IntegrationConfig
    {
        public static class GARVONIA_OracleNetSuiteAPI_PostSalesOrderCreation_Status
        {
            public const string IntegrationCode = "GARVONIA";
            public const string ActionCode = "PostSalesOrderCreation_Status";
            public const string ApiSchemaCode = "OracleNetSuiteAPI.OrderFormat";
            public const string SchemaType = "JSON";
        }

        public static class GARVONIA_OracleNetSuiteAPI_CreateSalesOrder
        {
            public const string IntegrationCode = "GARVONIA";
            public const string ActionCode = "CreateSalesOrder";
            public const string ApiSchemaCode = "OracleNetSuiteAPI.OrderFormat";
            public const string SchemaType = "JSON";
        }
    }
}
