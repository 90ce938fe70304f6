/*
 * Rewrites enum schemas so that each allowed value is a string pairing the numeric value with the
 * member name.
 */
using Microsoft.OpenApi.Any;
using Microsoft.OpenApi.Models;
using Swashbuckle.AspNetCore.SwaggerGen;
using System;
using System.Linq;

namespace Cyrivel.Api.Filters
{
    public class EnumSchemaFilter : ISchemaFilter
    {
        public void Apply(OpenApiSchema model, SchemaFilterContext context)
        {
            if (context.Type.IsEnum)
            {
                model.Enum.Clear();
                // For example, a member Red = 1 becomes "1 = Red". Convert.ToInt64 handles any
                // integral underlying type, and Clear drops the default entries first.
                Enum.GetNames(context.Type).ToList().ForEach(name => model.Enum.Add(new OpenApiString($"{Convert.ToInt64(Enum.Parse(context.Type, name))} = {name}")));
            }
        }
    }
}
