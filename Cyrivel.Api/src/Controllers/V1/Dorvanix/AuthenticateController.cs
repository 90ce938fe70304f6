/*
 * Exchanges form-posted credentials for a JWT and records the login as a user session row.
 * Credentials are checked through the user service first. Only on success is a token requested
 * from the JWT service, the caller's session row updated or created with fixed device values and
 * the client IP, and the changes saved before the token and its expiry are returned. Each outcome
 * is written through a LogHelper, and any exception becomes a failed response carrying the
 * exception message.
 */
#region

using System.Data.Entity;
using System.Threading.Tasks;
using Cyrivel.Api.Middleware;
using Cyrivel.Api.Services;
using JsonDataClass;
using JsonDataClass.Pelvilix;
using Microsoft.AspNetCore.Mvc;
using Swashbuckle.AspNetCore.Annotations;
using System;
using Cyrivel.Data.Model;
using Cyrivel.Api.Models;
using Cyrivel.Core.Helpers;

#endregion

namespace Cyrivel.Api.Controllers.V1.Dorvanix
{
    [Route("api/v1/Dorvanix/[controller]")]
    [ApiController]
    [ApiExplorerSettings(IgnoreApi = true)]
    public class AuthenticateController : ControllerBase
    {
        private readonly IJwtService _jwtUtility;
        private readonly IUserService _userService;

        public AuthenticateController(IUserService userService, IJwtService JwtUtility)
        {
            _userService = userService;
            _jwtUtility = JwtUtility;
        }

        /// <summary>
        /// Anonymous access lets callers reach this action without a token.
        /// </summary>
        [AllowAnonymous]
        [SwaggerOperation(Summary = "Retrieve Token")]
        [Route("APILogin")]
        [HttpPost]
        public async Task<JsonResult> APILogin([FromForm] string username, [FromForm] string password)
        {
            var resp = new PelvilixJsonAuthenticate();
            var Logger = new LogHelper();

            try
            {
                // The context is created here rather than injected, and it is disposed when the
                // block ends, so the session write runs in its own context.
                using (var db = new CyrivelDataEntities())
                {
                    // A null result and a result with SuccessLogin false are handled separately;
                    // only the second carries a LoginMessage that goes back to the caller.
                    var user = _userService.GetUser(username, password);

                    if (user != null)
                    {
                        if (user.SuccessLogin)
                        {
                            var token = _jwtUtility.GenerateToken(user.User);
                            // If any link in this navigation chain is missing, the exception lands
                            // in the catch after the token was generated but before any session
                            // write.
                            var company = user.User.a_entity.a_entity_group.a_company;

                            // Only the first session row found for the user is touched, so an
                            // existing row is overwritten rather than a second one added.
                            var session = await db.a_user_session.FirstOrDefaultAsync(x => x.UserId == user.User.UserId);

                            if (session != null)
                            {
                                // The existing row keeps its Token, DeviceId and CompanyId; only
                                // LastSeen, the device fields and the IP are refreshed.
                                session.LastSeen = DateTime.Now;
                                session.DeviceType = "Vendor Server";
                                session.DeviceVer = "Vendor Server";
                                session.DeviceName = "Vendor Server";
                                session.DeviceManufacturer = "Vendor Server";
                                session.DeviceModel = "Vendor Server";
                                session.ClientVer = "Vendor Server";
                                session.IPAddress = HttpContext.Connection.RemoteIpAddress.ToString();
                                db.Entry(session).State = System.Data.Entity.EntityState.Modified;
                            }
                            else
                            {
                                var newSession = new a_user_session()
                                {
                                    CompanyId = company.CompanyId,
                                    UserId = user.User.UserId,
                                    DeviceId = "Vendor Server",
                                    Token = "JWT TOKEN",
                                    IPAddress = HttpContext.Connection.RemoteIpAddress.ToString(),
                                    LastSeen = DateTime.Now,
                                    DeviceType = "Vendor Server",
                                    DeviceVer = "Vendor Server",
                                    DeviceName = "Vendor Server",
                                    DeviceManufacturer = "Vendor Server",
                                    DeviceModel = "Vendor Server",
                                    ClientVer = "Vendor Server"
                                };
                                db.a_user_session.Add(newSession);
                            }

                            // The save happens before the response is filled, so a failed save
                            // ends in the catch and the caller receives no token.
                            await db.SaveChangesAsync();

                            // Only the token text and its expiry are copied into the response.
                            var validToken = new JsonToken
                            {
                                Token = token.Token,
                                ValidTill = token.ValidTill
                            };

                            resp.Token = validToken;
                            resp.Success = true;
                            resp.Message = "Successfully login";

                            await Logger.LogAsync(
                                company.CompanyId,
                                operation: "API Login",
                                description: "User Login Successful [Username :" + username + "]");
                        }
                        else
                        {
                            resp.Success = false;
                            resp.Message = user.LoginMessage;

                            // This failure is logged against company 0 under the operation "HHT
                            // Login", while the other two paths use "API Login".
                            Logger.Username = username;
                            await Logger.LogAsync(
                                0, 
                                operation: "HHT Login", 
                                description: "User Login Failed [Username :" + username + "; Message : " + user.LoginMessage + " ]");
                        }
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "Failed to login";
                        // A null user is logged against company 0 without setting Logger.Username.
                        await Logger.LogAsync(0, operation: "API Login", description: "User login failed [Username :" + username + "]");
                    }
                }
            }
            catch (Exception ex)
            {
                resp.Success = false;
                // The exception message itself is returned to the caller.
                resp.Message = ex.Message;
            }

            // No status code is set, so every path answers HTTP 200, and callers must read Success
            // to tell the outcomes apart.
            return new JsonResult(resp);
        }
    }
}
