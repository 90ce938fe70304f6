/*
 * Builds the document's tag list from SwaggerTagAttribute on controllers. First it appends ten
 * empty placeholder tags; then each controller that carries the attribute overwrites the
 * placeholder at its OrderNo index with a tag named after the controller. Finally the nameless
 * placeholders are dropped and the remaining tags are sorted by description. Example: on an empty
 * list, OrderNo 3 replaces slot 3, and the other nine nameless slots are removed.
 */
using Cyrivel.Api.Middleware;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.OpenApi.Models;
using Swashbuckle.AspNetCore.SwaggerGen;
using System.Collections.Generic;
using System.Linq;

namespace Cyrivel.Api.Filters
{
    public class AnnotationsDocumentFilter : IDocumentFilter
    {
        public void Apply(OpenApiDocument swaggerDoc, DocumentFilterContext context)
        {
            if (swaggerDoc.Tags == null)
            {
                swaggerDoc.Tags = new List<OpenApiTag>();
            }

            // get all ControllerActionDescriptor
            var actionDescriptors = context.ApiDescriptions.Select(apiDesc => apiDesc.ActionDescriptor as ControllerActionDescriptor).Where(actionDesc => actionDesc != null).GroupBy(actionDesc => actionDesc.ControllerName);

            // get each controller's custom attributes
            var listOfttributesPerController = from uniqueAD in actionDescriptors select new KeyValuePair<string, IEnumerable<object>>(uniqueAD.Key, uniqueAD.First().ControllerTypeInfo.GetCustomAttributes(inherit: true));

            // Must run before the loop, since ApplySwaggerTagAttribute replaces slots by index.
            // With an empty starting list, OrderNo must fall between 0 and 9 or RemoveAt throws
            // ArgumentOutOfRangeException.
            AddDummy(swaggerDoc, 10);

            foreach (var attributesPerController in listOfttributesPerController)
            {
                ApplySwaggerTagAttribute(swaggerDoc, attributesPerController.Key, attributesPerController.Value);
            }

            // Drop unused placeholder tags and reorder tags
            swaggerDoc.Tags = swaggerDoc.Tags.Where(x => x.Name != null).OrderBy(x => x.Description).ToList();
        }

        /// <summary>
        /// Controllers without the attribute get no tag here. Attributes were read with inherit
        /// true, so a tag declared on a base controller class also counts.
        /// </summary>
        private void ApplySwaggerTagAttribute(OpenApiDocument swaggerDoc, string controllerName, IEnumerable<object> customAttributes)
        {
            var swaggerTagAttribute = customAttributes.OfType<SwaggerTagAttribute>().FirstOrDefault();
            if (swaggerTagAttribute == null)
            {
                return;
            }

            swaggerDoc.Tags.RemoveAt(swaggerTagAttribute.OrderNo);
            swaggerDoc.Tags.Insert(swaggerTagAttribute.OrderNo, new OpenApiTag
            {
                Name = controllerName,
                Description = swaggerTagAttribute.Description,
                ExternalDocs = swaggerTagAttribute.ExternalDocsUrl != null ? new OpenApiExternalDocs { Url = new System.Uri(swaggerTagAttribute.ExternalDocsUrl) } : null,
                Extensions = swaggerTagAttribute.Extensions
            });
        }

        private void AddDummy(OpenApiDocument swaggerDoc, int count)
        {
            for (int i = 0; i < count; i++)
            {
                swaggerDoc.Tags.Add(new OpenApiTag());
            }
        }
    }
}
