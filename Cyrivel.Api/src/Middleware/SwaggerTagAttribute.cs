/*
 * Class-level attribute read by AnnotationsDocumentFilter: OrderNo picks the placeholder tag slot
 * to replace, and the description, docs URL and extensions are copied onto that tag.
 */
using Microsoft.OpenApi.Any;
using Microsoft.OpenApi.Interfaces;
using System;
using System.Collections.Generic;

namespace Cyrivel.Api.Middleware
{
    /// <summary>
    /// Only one tag per controller class is allowed, so the filter's FirstOrDefault lookup finds at
    /// most one.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class SwaggerTagAttribute : Attribute
    {
        public SwaggerTagAttribute(int orderNo, string description = null, string externalDocsUrl = null, bool expand = false)
        {
            Description = description;
            OrderNo = orderNo;
            ExternalDocsUrl = externalDocsUrl;
            // A new dictionary is created per instance, so tags never share extension state;
            // expand defaults to false, which leaves the tag collapsed.
            Extensions = new Dictionary<string, IOpenApiExtension>
            {
                { "x-tag-expanded", new OpenApiBoolean(expand) }
            };
        }

        public string Description { get; }
        public string ExternalDocsUrl { get; }
        public int OrderNo { get; }
        public string Name { get; }
        public IDictionary<string, IOpenApiExtension> Extensions { get; }
    }
}
