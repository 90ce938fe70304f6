/*
 * Authorizes requests by matching the X-API-Key header against a static list of key-to-username
 * pairs, answering 401 with a JSON message when the list is unset, the header is absent or no
 * entry matches. In cloud mode a match also finds the user named by that entry, creating it from
 * the rootadmin user's entity, warehouse and group when absent. That user is then reloaded through
 * IUserService into the "User" request item and set as HttpContext.User, as token login would do.
 * Outside cloud mode a valid key passes without attaching any user.
 */
using Cyrivel.Api.Services;
using Cyrivel.Core.V2.Helpers;
using Cyrivel.Data.Model;
using Cyrivel.Data.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Authorization;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Primitives;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;

namespace Cyrivel.Api.Middleware
{
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Class)]
    public class ApiKeyAuthorizeAttribute : Attribute, IAuthorizationFilter
    {

        /// <summary>
        /// Shared by every instance and request; it must be assigned before requests arrive,
        /// because while it is null every request is rejected.
        /// </summary>
        public static List<ApiKeyAuthentication> ApiKeyAuthenticationList { get; set; }

        public void OnAuthorization(AuthorizationFilterContext context)
        {
            if (ApiKeyAuthenticationList == null)
            {
                context.Result = new JsonResult(new { message = "Server currently not yet setup any API Key" }) { StatusCode = StatusCodes.Status401Unauthorized };
                return;
            }

            // The header name is matched without regard to case, as ASP.NET Core request headers
            // are.
            if (!context.HttpContext.Request.Headers.TryGetValue("X-API-Key", out StringValues extractedApiKey))
            {
                context.Result = new JsonResult(new { message = "API Key is missing" }) { StatusCode = StatusCodes.Status401Unauthorized };
                return;
            }

            // The header value converts to one string, with repeated values joined by commas, so a
            // request sending the header twice matches no entry. The comparison is case-sensitive,
            // and when keys repeat, the first entry in the list wins.
            var existApiKey = ApiKeyAuthenticationList.Find(s => s.ApiKey.Equals(extractedApiKey));

            if (existApiKey == null)
            {
                context.Result = new JsonResult(new { message = "Invalid API Key" }) { StatusCode = StatusCodes.Status401Unauthorized };
                return;
            }
            else //found it
            {

                // Only cloud mode needs a real user row behind the key, so this block is skipped
                // elsewhere.
                if (Startup.ServerMode.IsCloud)
                {
                    using (var db = new CyrivelDataEntities())
                    {
                        var userDb = db.a_user.FirstOrDefault(s => s.Username == existApiKey.User);
                        if (userDb == null)
                        {
                            // rootadmin serves as the template, so the new user gets its entity,
                            // warehouse and user group and is recorded as created by it.
                            var rootUser = db.a_user.FirstOrDefault(s => s.Username == "rootadmin");
                            if (rootUser != null)
                            {
                                //create 3rd party api key user
                                var password = Guid.NewGuid().ToString();
                                // The password is a random GUID that nobody knows, so this user
                                // can only act through the key. Substring(0, 50) throws if the
                                // encrypted text is shorter than 50 characters.
                                userDb = new a_user
                                {
                                    EntityId = rootUser.EntityId,
                                    WarehouseId = rootUser.WarehouseId,
                                    UserGroupId = rootUser.UserGroupId,
                                    Username = existApiKey.User,
                                    Password = UtilitiesHelper.Encrypt(password).Substring(0, 50),
                                    IsActive = true,
                                    CreatedDate = DateTime.Now,
                                    CreatedBy = rootUser.UserId
                                };
                                db.a_user.Add(userDb);
                                // Saving here makes later requests with the same key find this
                                // user instead of creating another.
                                db.SaveChanges();
                            }
                        }

                        // This is reached when the user was absent and no rootadmin exists to copy
                        // from.
                        if (userDb == null)
                        {
                            context.Result = new JsonResult(new { message = "Please setup rootadmin user" }) { StatusCode = StatusCodes.Status401Unauthorized };
                            return;
                        }

                        //inject to http context like token
                        var userService = context.HttpContext.RequestServices.GetRequiredService<IUserService>();

                        // attaching user to context on successful api key validation
                        context.HttpContext.Items["User"] = userService.IsValidUserInformation(userDb.UserId);

                        //inject user to identity context, so audit trail can capture who is doing things
                        var claims = new List<Claim>
                        {
                            new Claim(ClaimTypes.Name,userDb.Username)
                        };
                        // create identity and principal
                        var identity = new ClaimsIdentity(claims, "ApiKey");
                        // The identity carries the authentication type "ApiKey", so it reports
                        // itself as authenticated and its Name is the username claim.
                        var principal = new ClaimsPrincipal(identity);
                        // set on user
                        context.HttpContext.User = principal;
                    }
                }

            }

        }
    }

    /// <summary>
    /// Pairs one API key with the username that requests made with that key act as.
    /// </summary>
    public class ApiKeyAuthentication
    {
        public string User { get; set; }
        public string ApiKey { get; set; }
    }
}
