/*
 * In cloud mode only, this authorization filter rejects any request that has no user stored under
 * the "User" key of the request's items, answering 401 with a JSON message. Outside cloud mode
 * every request passes untouched.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Authorization;
using Microsoft.AspNetCore.Mvc.Filters;
using System;
using Cyrivel.Data.Model;

namespace Cyrivel.Api.Middleware
{
    public class AnonymousOrTokenAuthorizeAttribute : Attribute, IAuthorizationFilter
    {
        public void OnAuthorization(AuthorizationFilterContext context)
        {
            if (Startup.ServerMode.IsCloud)
            {
                // A null item casts to a null user, which counts as not logged in.
                var user = (a_user)context.HttpContext.Items["User"];
                if (user == null)
                {
                    // not logged in
                    context.Result = new JsonResult(new { message = "Unauthorized" }) { StatusCode = StatusCodes.Status401Unauthorized };
                }
            }
        }
    }
}
