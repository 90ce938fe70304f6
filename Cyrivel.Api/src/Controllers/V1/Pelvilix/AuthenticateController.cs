/*
 * Issues a login token to a vendor server from a form-posted username and password. The user
 * service checks the credentials in both server modes. In cloud mode, a token comes from the JWT
 * service and the user's session row is stamped with fixed vendor device values and the caller's
 * IP. Otherwise, a fixed token string valid for seven days is returned and the session table is
 * not touched. Every outcome, exceptions included, comes back as a JSON body with Success and
 * Message set, not as an HTTP error status.
 */
using Cyrivel.Api.Middleware;
using Cyrivel.Api.Services;
using Cyrivel.Core.Helpers;
using Cyrivel.Data.Model;
using JsonDataClass;
using JsonDataClass.Pelvilix;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Swashbuckle.AspNetCore.Annotations;
using System;
using System.Data.Entity;
using System.Threading.Tasks;

namespace Cyrivel.Api.Controllers.V1.Pelvilix;

[Route("api/v1/pelvilix/[controller]")]
[ApiExplorerSettings(IgnoreApi = false)]
[ApiController]
public class AuthenticateController : Controller
{
    private readonly IConfiguration _configuration;
    private readonly IJwtService _JwtUtility;
    private readonly IUserService _userService;

    public AuthenticateController(IConfiguration configuration,
                                  IUserService userService,
                                  IJwtService JwtUtility)
    {
        _configuration = configuration;
        _userService = userService;
        _JwtUtility = JwtUtility;
    }

    [AllowAnonymous]
    [SwaggerOperation(Summary = "Retrieve Token")]
    [Route("APILogin")]
    [HttpPost]
    public async Task<JsonResult> APILogin([FromForm] string username, [FromForm] string password)
    {
        // Filled in by the branches below; Token stays unset unless the login succeeds.
        PelvilixJsonAuthenticate ret = new()
        {
        };

        LogHelper Logger = new();

        try
        {
            // Server mode decides how the token is produced: cloud mode asks the JWT service for
            // one and records a session, while the other mode returns a fixed token and writes no
            // session.
            if (Startup.ServerMode.IsCloud)
            {
                using CyrivelDataEntities db = new();
                // A null result and a result with SuccessLogin false are handled apart; only the
                // latter carries a LoginMessage, which is passed back to the caller.
                var user = _userService.GetUser(username, password);
                if (user is not null)
                {
                    if (user.SuccessLogin)
                    {
                        var token = _JwtUtility.GenerateToken(user.User);
                        // Walks the user's entity, entity group and company navigation; a missing
                        // link throws and ends in the catch below, with the exception message as
                        // the reply.
                        var company = user.User.a_entity.a_entity_group.a_company;
                        // The first session row for the user is reused and overwritten in place,
                        // so repeated logins keep updating that row instead of adding new ones.
                        var session = await db.a_user_session.FirstOrDefaultAsync(x => x.UserId == user.User.UserId);

                        if (session is not null)
                        {
                            session.LastSeen = DateTime.Now;

                            session.DeviceType = "Vendor Server";
                            session.DeviceVer = "Vendor Server";
                            session.DeviceName = "Vendor Server";
                            session.DeviceManufacturer = "Vendor Server";
                            session.DeviceModel = "Vendor Server";
                            session.ClientVer = "Vendor Server";
                            session.IPAddress = HttpContext.Connection.RemoteIpAddress.ToString();

                            // Marks the whole row modified so every column is written on save, not
                            // only the ones changed above.
                            db.Entry(session).State = EntityState.Modified;
                        }
                        else
                        {
                            var sessionNew = new a_user_session()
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

                            db.a_user_session.Add(sessionNew);
                        }

                        // One save covers either the update or the insert; the token is copied
                        // into the reply only after it, so a failed save returns no token.
                        await db.SaveChangesAsync();

                        JsonToken _usertoken = new()
                        {
                            Token = token.Token,
                            ValidTill = token.ValidTill,

                        };

                        ret.Token = _usertoken;
                        ret.Success = true;
                        ret.Message = "Successfully login";

                        Logger.Log(company.CompanyId, "API Login", "User Login Successful [Username :" + username + "]");
                    }
                    else
                    {
                        ret.Success = false;
                        ret.Message = user.LoginMessage;
                        Logger.Username = username;
                        // This failure path sets the logger's username and logs under a different
                        // category from the other failure paths.
                        Logger.Log(0, "HHT Login", "User Login Failed [Username :" + username + "; Message : " + user.LoginMessage + " ]");
                    }
                }
                else
                {
                    ret.Success = false;
                    ret.Message = "Failed to login";
                    Logger.Log(0, "API Login", "User login failed [Username :" + username + "]");
                }
            }
            else
            {
                var user = _userService.GetUser(username, password);
                // Non-cloud mode merges both failure cases: a LoginMessage is returned when
                // present, otherwise the generic text.
                if (user is null || !user.SuccessLogin)
                {
                    ret.Success = false;
                    ret.Message = user?.LoginMessage ?? "Failed to login";
                    Logger.Log(0, "API Login", "User login failed [Username :" + username + "]");
                    return new JsonResult(ret);
                }

                // ValidTill keeps the local clock reading seven days ahead but labels it UTC
                // without converting it, and drops fractions of a second: a local 14:30:15.250
                // becomes 14:30:15 marked UTC.
                DateTime dt = DateTime.Now.AddDays(7);
                JsonToken _vendortoken = new()
                {
                    Token = @"<VENDOR_JWT_TOKEN>",
                    ValidTill = new DateTime(dt.Year, dt.Month, dt.Day, dt.Hour, dt.Minute, dt.Second, DateTimeKind.Utc)

                };

                ret.Token = _vendortoken;
                ret.Success = true;
                ret.Message = "Successfully login";


            }
        }
        catch (Exception e)
        {
            ret.Success = false;
            // Exceptions come back as an ordinary JSON reply with the raw exception message; this
            // path writes no log entry.
            ret.Message = e.Message;
        }
        return new JsonResult(ret);
    }
}
