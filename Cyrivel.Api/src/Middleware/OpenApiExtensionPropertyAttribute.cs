using System;

namespace Cyrivel.Api.Middleware
{
    /// <summary>
    /// Adds an extension property (x-...) with a boolean value to the swagger schema of the property it marks.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class OpenApiExtensionPropertyAttribute : Attribute
    {
        public OpenApiExtensionPropertyAttribute(string extensionPropertyName, string extensionPropertyValue)
        {
            ExtensionPropertyName = extensionPropertyName;
            ExtensionPropertyValue = extensionPropertyValue;
        }

        public string ExtensionPropertyName { get; }
        public string ExtensionPropertyValue { get; }
    }
}
