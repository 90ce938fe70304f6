namespace Cyrivel.Core.V2.Helpers
{
    /// <summary>
    /// Names of the application settings (appSettings keys) that the V2 logics read.
    /// </summary>
    public static class Constants
    {
        /// <summary>"True" when receivings are passed on to the inter-company processing.</summary>
        public const string InterCompany = "InterCompany";
        /// <summary>Address of the inter-company service that takes the passed-on documents.</summary>
        public const string InterCompanyUrl = "InterCompanyUrl";
        /// <summary>Address of the sync engine that takes the inventory changes of register runs.</summary>
        public const string SyncCoreUrl = "SyncCoreUrl";
    }
}
