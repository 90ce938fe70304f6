/*
 * Marks every generated schema with an "x-tag-expanded" extension set to false, which collapses it
 * by default.
 */
using Microsoft.OpenApi.Any;
using Microsoft.OpenApi.Models;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace Cyrivel.Api.Filters
{
    public class CollapseSchemaFilter : ISchemaFilter
    {
        public void Apply(OpenApiSchema schema, SchemaFilterContext context)
        {
            schema.Extensions.Add("x-tag-expanded", new OpenApiBoolean(false));
        }
    }
}
