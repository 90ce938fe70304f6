/*
 * A Swagger schema filter that finds properties of the described type marked with
 * OpenApiExtensionPropertyAttribute and adds the named extension to the matching schema property.
 * The extension value is the attribute's string parsed as a boolean.
 */
using Cyrivel.Api.Middleware;
using Microsoft.OpenApi.Any;
using Microsoft.OpenApi.Models;
using Swashbuckle.AspNetCore.SwaggerGen;
using System;
using System.Linq;
using System.Reflection;

namespace Cyrivel.Api.Filters
{
    public class AddExtensionPropertyFilter : ISchemaFilter
    {
        public void Apply(OpenApiSchema schema, SchemaFilterContext context)
        {
            var extensionProperties = context.Type.GetProperties()
                .Where(t => t.GetCustomAttribute(typeof(OpenApiExtensionPropertyAttribute)) != null);

            foreach (var extensionProperty in extensionProperties)
            {
                var extensionPropertyAttribute = (OpenApiExtensionPropertyAttribute)Attribute.GetCustomAttribute(
                    extensionProperty, typeof(OpenApiExtensionPropertyAttribute));

                // Matching ignores case because the generated schema usually camel-cases names,
                // e.g. property "IsActive" matches key "isActive"; if two keys differed only by
                // case, SingleOrDefault would throw.
                var schemaPropertyKey = schema.Properties.Keys.SingleOrDefault(x =>
                    string.Equals(x, extensionProperty.Name, StringComparison.OrdinalIgnoreCase));

                // Properties missing from the schema are skipped. bool.Parse accepts only "true"
                // or "false" in any case and throws otherwise, and Add throws if the extension
                // name is already present.
                if (schemaPropertyKey != null)
                    schema.Properties[schemaPropertyKey].Extensions
                        .Add(extensionPropertyAttribute.ExtensionPropertyName,
                            new OpenApiBoolean(bool.Parse(extensionPropertyAttribute.ExtensionPropertyValue)));
            }
        }
    }
}
