/*
 * Adds an "x-logo" extension to the document's Info section, holding a logo path, a white
 * background colour and alt text.
 */
using Microsoft.OpenApi.Any;
using Microsoft.OpenApi.Models;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace Cyrivel.Api.Filters
{
    public class XLogoDocumentFilter : IDocumentFilter
    {
        public void Apply(OpenApiDocument swaggerDoc, DocumentFilterContext context)
        {
            // The check keeps an existing x-logo entry intact and stops Add from throwing on a
            // duplicate key.
            if (!swaggerDoc.Info.Extensions.ContainsKey("x-logo"))
            {
                swaggerDoc.Info.Extensions.Add("x-logo",
                    new OpenApiObject()
                    {
                        {"url", new OpenApiString("/wwwroot/images/logo.png") },
                        {"backgroundColor", new OpenApiString("#FFFFFF") },
                        {"altText", new OpenApiString("Selmedor IoT OpenAPI") }
                    });
            }
        }
    }
}
