using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using System;
using System.Linq;
using Cyrivel.Data.Model;

namespace Cyrivel.Api.Middleware
{
    /// <summary>
    /// Lets a request in with either a valid token (the user attached by JWTMiddleware) or a valid X-API-Key header.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Class)]
    public class ApiKeyOrTokenAuthorizeAttribute : Attribute, IAuthorizationFilter
    {
        public void OnAuthorization(AuthorizationFilterContext context)
        {
            var allowAnonymous = context.ActionDescriptor.EndpointMetadata.OfType<AllowAnonymousAttribute>().Any()
                || context.ActionDescriptor.EndpointMetadata.OfType<Microsoft.AspNetCore.Authorization.IAllowAnonymous>().Any();
            if (allowAnonymous)
                return;

            // logged in with a token
            var user = (a_user)context.HttpContext.Items["User"];
            if (user != null)
                return;

            // otherwise the API key decides
            if (context.HttpContext.Request.Headers.ContainsKey("X-API-Key"))
            {
                new ApiKeyAuthorizeAttribute().OnAuthorization(context);
                return;
            }

            context.Result = new JsonResult(new { message = "Unauthorized" }) { StatusCode = StatusCodes.Status401Unauthorized };
        }
    }
}
