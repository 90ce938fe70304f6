/*
 * Authenticates API clients and handheld devices against the user service and keeps one
 * a_user_session row per user in the CyrivelDataEntities database. ApiLogin, GetToken and Login
 * follow the same path. Credentials go to IUserService.GetUser, and a null result or a
 * SuccessLogin that is not true ends in a failure message. On a good login the action finds the
 * user's session row by UserId, updates it or inserts one, and saves before the reply is filled.
 * GetToken and Login also get a JWT from IJwtService, and Login adds permission flags and a
 * location list for the device. UpdateLogin runs on an already authorized request, finds the
 * session by the token's username and rebuilds the permission payload without checking a password,
 * while every action opens its own database context, logs each outcome through LogHelper and
 * reports success in the JsonResult body.
 */
using System;
using System.Linq;
using Microsoft.AspNetCore.Mvc;
using Cyrivel.Api.Models;
using JsonDataClass;
using Cyrivel.Api.Services;
using System.Threading.Tasks;
using Cyrivel.Api.Middleware;
using System.Net.Http;
using Serilog;
using Microsoft.Extensions.Configuration;
using System.Text.Json;
using Cyrivel.Data.Model;
using Cyrivel.Core.Helpers;
using Swashbuckle.AspNetCore.Annotations;
using AllowAnonymousAttribute = Cyrivel.Api.Middleware.AllowAnonymousAttribute;
using AuthorizeAttribute = Cyrivel.Api.Middleware.AuthorizeAttribute;
using SwaggerTagAttribute = Swashbuckle.AspNetCore.Annotations.SwaggerTagAttribute;
using System.Data.Entity;
using Microsoft.Extensions.Primitives;
using System.Runtime;
using System.Net;

namespace Cyrivel.Api.Controllers.V2.Pelvilix
{
    /// <summary>
    /// The [controller] token resolves to Authenticate, so the actions answer under
    /// api/v2/pelvilix/Authenticate plus each action's Route. With ApiController, the JsonAuth
    /// parameters of ApiLogin, Login and UpdateLogin are bound from the request body. A body that
    /// fails model validation gets an automatic 400 before the action runs.
    /// </summary>
    [Route("api/v2/pelvilix/[controller]")]
    [ApiController]
    [SwaggerTag()]
    public class AuthenticateController : ControllerBase
    {
        private readonly IConfiguration _configuration;
        /// <summary>
        /// Issues the TokenModel used by GetToken and Login. Its Token, GeneratedDate and ValidTill
        /// feed the session row, the response headers and the reply body.
        /// </summary>
        private readonly IJwtService _JwtUtility;
        /// <summary>
        /// In the anonymous actions this checks credentials. In UpdateLogin it supplies the
        /// username, company id and user id of the caller who is already authorized.
        /// </summary>
        private readonly IUserService _userService;

        /// <summary>
        /// Name of the response header that carries the issued token in GetToken.
        /// </summary>
        private const string TOKEN_HEADER = "Token";
        /// <summary>
        /// Name of the response header that carries the token expiry in GetToken. The value uses
        /// the server culture's default DateTime format.
        /// </summary>
        private const string VALID_HEADER = "Valid-Till";
        /// <summary>
        /// All three services come from dependency injection and are stored without checks. Each
        /// action still opens its own CyrivelDataEntities context instead of receiving an injected
        /// one.
        /// </summary>
        public AuthenticateController(IConfiguration configuration, IUserService userService, IJwtService JwtUtility)
        {
            _configuration = configuration;
            _userService = userService;
            _JwtUtility = JwtUtility;
        }

        /// <summary>
        /// Credential check for server-to-server callers. It issues no token, records the session
        /// and reports only Success and Message. The AllowAnonymous here is the
        /// Cyrivel.Api.Middleware attribute, reached through the alias above, not the ASP.NET Core
        /// one. Unlike GetToken and Login, a correct password alone is not enough, because the
        /// user's group must also have PriceAccess.
        /// </summary>
        [AllowAnonymous]
        [Route("ApiLogin")]
        [ProducesResponseType(201)]
        [ProducesResponseType(400)]
        [HttpPost]
        public async Task<JsonResult> ApiLogin(JsonAuth authorize)
        {
            // Every branch below sets both Success and Message on this object before it is
            // returned.
            JsonApiLoginResponse resp = new JsonApiLoginResponse();
            // Unlike the logger in Login, this one is created without Controller, ClientIP or
            // Action. Entries from this action carry only the company id, category and text passed
            // to Log.
            Cyrivel.Core.Helpers.LogHelper Logger = new Cyrivel.Core.Helpers.LogHelper();
            // The context lives until the end of the using block, so the session query and
            // SaveChangesAsync share it. The user, entity, group and company objects come from the
            // user service, not from this context.
            using (CyrivelDataEntities db = new CyrivelDataEntities())
            {
                // The credentials are checked by the user service. A null result means no matching
                // user and goes to the final else branch.
                Cyrivel.Data.Models.UserLoginModel user = _userService.GetUser(authorize.Username, authorize.Password);
                // GetUser leads to three outcomes here. Null means no matching user. SuccessLogin
                // not true means a rejected login with a reason in LoginMessage. SuccessLogin true
                // means a good login.
                if (user != null)
                {
                    // Comparing with true sends any value other than true to the failure branch
                    // below.
                    if (user.SuccessLogin == true)
                    {
                        // A valid login still fails here when the user's group lacks PriceAccess.
                        // That failure is logged with company 0 because no company is attached to
                        // the entry.
                        if (user.User.a_user_group.PriceAccess)
                        {
                            DateTime LoginDateTime;
                            LoginDateTime = DateTime.Now;
                            // The company is reached through user, entity, entity group and
                            // company, and every link must be non-null or this line throws before
                            // any session is written. Its CompanyId goes on a new session row and
                            // on the success log entry.
                            Cyrivel.Data.Model.a_company company = user.User.a_entity.a_entity_group.a_company;
                            // One session row per user. If it exists, it is overwritten with the
                            // fixed "Vendor Server" values. If not, a new row is added.
                            Cyrivel.Data.Model.a_user_session session = await db.a_user_session.FirstOrDefaultAsync(x => x.UserId == user.User.UserId);
                            // An existing row is changed in place. Whatever device last logged in
                            // through Login has its device fields replaced by the fixed text.
                            if (session != null)
                            {
                                // LastSeen is server local time from DateTime.Now, not UTC.
                                session.LastSeen = DateTime.Now;
                                session.DeviceType = "Vendor Server";
                                session.DeviceVer = "Vendor Server";
                                session.DeviceName = "Vendor Server";
                                session.DeviceManufacturer = "Vendor Server";
                                session.DeviceModel = "Vendor Server";
                                session.DeviceId = "Vendor Server";
                                session.ClientVer = "Vendor Server";
                                // The address is taken from the TCP connection, so behind a proxy
                                // it is the proxy's address.
                                session.IPAddress = HttpContext.Connection.RemoteIpAddress.ToString();
                                db.Entry(session).State = System.Data.Entity.EntityState.Modified;
                            }
                            else
                            {
                                // A new row gets the literal "JWT TOKEN" in Token. LastSeen and
                                // TokenIssuedTime are not assigned in this initializer, so they
                                // keep whatever values the entity starts with on insert.
                                a_user_session sess = new a_user_session()
                                {
                                    CompanyId = company.CompanyId,
                                    UserId = user.User.UserId,
                                    DeviceId = "Vendor Server",
                                    Token = "JWT TOKEN",
                                    IPAddress = HttpContext.Connection.RemoteIpAddress.ToString(),
                                    DeviceType = "Vendor Server",
                                    DeviceVer = "Vendor Server",
                                    DeviceName = "Vendor Server",
                                    DeviceManufacturer = "Vendor Server",
                                    DeviceModel = "Vendor Server",
                                    ClientVer = "Vendor Server"
                                };
                                // Add only stages the insert. The row reaches the database at the
                                // SaveChangesAsync below.
                                db.a_user_session.Add(sess);
                            }
                            // One SaveChanges covers both the update and the insert branch.
                            await db.SaveChangesAsync();
                            // Success is set only after SaveChangesAsync completes. A failed save
                            // ends the request with an exception instead of a success reply.
                            resp.Success = true;
                            resp.Message = "Successfully login";
                            // Success entries carry the real company id, while the failure entries
                            // in this action pass 0.
                            Logger.Log(company.CompanyId, "API Login", "User Login Successful [Username :" + authorize.Username + "]");
                        }
                        else
                        {
                            // The credentials were valid, but this path writes nothing to the
                            // session table.
                            resp.Success = false;
                            resp.Message = "User has no access";
                            Logger.Log(0, "API Login", "User has no access to APIs [Username :" + authorize.Username + "]");
                        }

                    }
                    else
                    {
                        resp.Success = false;
                        // Unlike Login, this endpoint passes the user service's failure reason
                        // straight back to the caller.
                        resp.Message = user.LoginMessage;
                        // Only this failure branch sets Logger.Username. The other branches of
                        // ApiLogin leave it unset.
                        Logger.Username = authorize.Username;
                        // This failure is logged under the "HHT Login" category, while the other
                        // branches of this action use "API Login".
                        Logger.Log(0, "HHT Login", "User Login Failed [Username :" + authorize.Username + "; Message : " + user.LoginMessage + " ]");
                    }
                }
                else
                {
                    // No user was found, so there is no LoginMessage to return and a fixed text is
                    // used instead.
                    resp.Success = false;
                    resp.Message = "Failed to login";
                    Logger.Log(0, "API Login", "User login failed [Username :" + authorize.Username + "]");
                }
            }

            // The JsonResult sets no status code, so success and every failure go out with the
            // framework's default status. Callers tell them apart by resp.Success.
            return new JsonResult(resp);
        }


        /// <summary>
        /// Takes the credentials as form fields instead of a JSON body, and returns a JWT both in
        /// response headers and in resp.Token. There is no PriceAccess check here, so any user
        /// whose login succeeds gets a token. The session row is handled as in ApiLogin, but this
        /// action also records the token's issue time.
        /// </summary>
        [AllowAnonymous]
        [Route("GetToken")]
        [ProducesResponseType(201)]
        [ProducesResponseType(400)]
        [HttpPost]
        public async Task<JsonResult> GetToken([FromForm] string username, [FromForm] string password)
        {
            // Unlike ApiLogin's response, this type has a Token property, which is filled only on
            // success.
            JsonApiLoginResponseWithToken resp = new JsonApiLoginResponseWithToken();
            Cyrivel.Core.Helpers.LogHelper Logger = new Cyrivel.Core.Helpers.LogHelper();
            using (CyrivelDataEntities db = new CyrivelDataEntities())
            {
                // The form values go to the user service exactly as bound.
                Cyrivel.Data.Models.UserLoginModel user = _userService.GetUser(username, password);
                if (user != null)
                {
                    if (user.SuccessLogin == true)
                    {
                        DateTime LoginDateTime;
                        LoginDateTime = DateTime.Now;
                        // The token is generated before the session is written, so its
                        // GeneratedDate can be stored as TokenIssuedTime.
                        Cyrivel.Api.Models.TokenModel token = _JwtUtility.GenerateToken(user.User);
                        // Every link from user to company must be non-null. The company's
                        // CompanyId goes on a new session row and on the success log entry.
                        Cyrivel.Data.Model.a_company company = user.User.a_entity.a_entity_group.a_company;
                        // Same single-row-per-user upsert as ApiLogin. This one also stamps the
                        // token issue time.
                        Cyrivel.Data.Model.a_user_session session = await db.a_user_session.FirstOrDefaultAsync(x => x.UserId == user.User.UserId);
                        // An existing row keeps its CompanyId and Token columns. Only LastSeen,
                        // the fixed device fields, the address and TokenIssuedTime change.
                        if (session != null)
                        {
                            session.LastSeen = DateTime.Now;
                            session.DeviceType = "Vendor Server";
                            session.DeviceVer = "Vendor Server";
                            session.DeviceName = "Vendor Server";
                            session.DeviceManufacturer = "Vendor Server";
                            session.DeviceModel = "Vendor Server";
                            session.DeviceId = "Vendor Server";
                            session.ClientVer = "Vendor Server";
                            session.IPAddress = HttpContext.Connection.RemoteIpAddress.ToString();
                            // On an existing row, LastSeen above and TokenIssuedTime here come
                            // from different sources, DateTime.Now and the token's GeneratedDate,
                            // so the two can differ. A new row takes both from GeneratedDate.
                            session.TokenIssuedTime = token.GeneratedDate;
                            db.Entry(session).State = System.Data.Entity.EntityState.Modified;
                        }
                        else
                        {
                            // A first call creates the row with LastSeen and TokenIssuedTime both
                            // set from GeneratedDate, and the literal "JWT TOKEN" in Token.
                            a_user_session sess = new a_user_session()
                            {
                                CompanyId = company.CompanyId,
                                UserId = user.User.UserId,
                                DeviceId = "Vendor Server",
                                Token = "JWT TOKEN",
                                IPAddress = HttpContext.Connection.RemoteIpAddress.ToString(),
                                LastSeen = token.GeneratedDate,
                                TokenIssuedTime = token.GeneratedDate,
                                DeviceType = "Vendor Server",
                                DeviceVer = "Vendor Server",
                                DeviceName = "Vendor Server",
                                DeviceManufacturer = "Vendor Server",
                                DeviceModel = "Vendor Server",
                                ClientVer = "Vendor Server"
                            };
                            db.a_user_session.Add(sess);
                        }
                        // The headers and body are filled only after the session is saved. If the
                        // save throws, no token reaches the caller.
                        await db.SaveChangesAsync();
                        // The token is sent twice: in the Token header and in resp.Token.
                        HttpContext.Response.Headers.Add(TOKEN_HEADER, token.Token);
                        // Headers.Add throws if the response already has a header with the same
                        // name, so each header is added only once per request. ValidTill is
                        // written as plain DateTime text with no time zone marker.
                        HttpContext.Response.Headers.Add(VALID_HEADER, token.ValidTill.ToString());
                        // These fields are filled only on the success path. On failure, resp.Token
                        // stays unset.
                        resp.Success = true;
                        resp.Token = token.Token;
                        resp.Message = "Successfully login";
                        // As in ApiLogin, only the success entry carries the company id. Both
                        // failure entries below log company 0.
                        Logger.Log(company.CompanyId, "API Login", "User Login Successful [Username :" + username + "]");
                    }
                    else
                    {
                        // No token is generated on this path, so no headers are added.
                        resp.Success = false;
                        resp.Message = user.LoginMessage;
                        Logger.Username = username;
                        Logger.Log(0, "HHT Login", "User Login Failed [Username :" + username + "; Message : " + user.LoginMessage + " ]");
                    }
                }
                else
                {
                    // No user was matched. This entry logs under "API Login", while the
                    // rejected-login entry above uses "HHT Login".
                    resp.Success = false;
                    resp.Message = "Failed to login";
                    Logger.Log(0, "API Login", "User login failed [Username :" + username + "]");
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Login for handheld devices. It checks credentials, issues a JWT, stores the device
        /// details from the request on the user's single session row and replies with a JsonAuth
        /// describing what the device may do. IgnoreApi = false keeps the action in the generated
        /// API description. The reply's ApkVersion prefers the user's warehouse ApkVersion over the
        /// company's. For a warehouse value of "abc", ApkLink becomes AclHelper.UpdateApkUrl
        /// followed by "abc.apk"; with no warehouse value it is the bare UpdateApkUrl, next to the
        /// company's ApkVersion.
        /// </summary>
        [AllowAnonymous]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("Login")]
        [ApiExplorerSettings(IgnoreApi = false)]
        [HttpPost]
        public async Task<JsonResult> Login(JsonAuth authorize)
        {

            // Every response path below reuses this logger, so its controller, client IP, username
            // and action fields apply to both success and failure entries.
            JsonAuthResponse resp = new JsonAuthResponse();
            Cyrivel.Core.Helpers.LogHelper Logger = new Cyrivel.Core.Helpers.LogHelper() { Controller = "Authenticate", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = authorize.Username, Action = "Login" };
            // The context stays open until the reply has been built, though only the session query
            // and the save use it directly.
            using (CyrivelDataEntities db = new CyrivelDataEntities())
            {
                // A null result and a result with SuccessLogin false both return the same generic
                // message, so the client cannot tell which check failed. The real reason goes only
                // to the log.
                Cyrivel.Data.Models.UserLoginModel user = _userService.GetUser(authorize.Username, authorize.Password);
                if (user != null)
                {
                    if (user.SuccessLogin == true)
                    {
                        // The token exists before anything is saved. If the save or the permission
                        // lookups below throw, it is never returned to the caller.
                        Cyrivel.Api.Models.TokenModel token = _JwtUtility.GenerateToken(user.User);
                        // The company is reached through user, entity, entity group and company.
                        // All of them must be loaded and non-null, or this line throws.
                        Cyrivel.Data.Model.a_company company = user.User.a_entity.a_entity_group.a_company;
                        // Each user has at most one session row, found by UserId. A login from a
                        // second handheld overwrites the first device's fields rather than adding
                        // a row.
                        Cyrivel.Data.Model.a_user_session session = await db.a_user_session.FirstOrDefaultAsync(x => x.UserId == user.User.UserId);
                        // Updating in place keeps the row's CompanyId across logins. The device
                        // fields describe whichever action wrote the row last, and ApiLogin and
                        // GetToken write their own fixed values.
                        if (session != null)
                        {
                            // LastSeen is server local time here, while a new row below takes its
                            // LastSeen from the token's GeneratedDate.
                            session.LastSeen = DateTime.Now;
                            session.DeviceType = authorize.DeviceType;
                            // DeviceVer falls back to "UNKNOWN" when the client sends none. The
                            // other device fields are stored exactly as sent, including null.
                            session.DeviceVer = authorize.DeviceVer ?? "UNKNOWN";
                            session.DeviceName = authorize.DeviceName;
                            session.DeviceManufacturer = authorize.DeviceManufacturer;
                            session.DeviceModel = authorize.DeviceModel;
                            session.DeviceId = authorize.DeviceId;
                            session.ClientVer = authorize.ClientVer;
                            session.IPAddress = HttpContext.Connection.RemoteIpAddress.ToString();
                            // Only the issue time of the new token is kept on the session. The
                            // token string itself is not written here.
                            session.TokenIssuedTime = token.GeneratedDate;
                            // Marking the entry Modified makes Entity Framework write every column
                            // of the row, not just the ones assigned above.
                            db.Entry(session).State = System.Data.Entity.EntityState.Modified;

                        }
                        else
                        {
                            // A first login creates the row with the device details from the
                            // request and the company reached above. Its Token column holds the
                            // literal "JWT TOKEN", not the issued token string.
                            a_user_session sess = new a_user_session()
                            {
                                CompanyId = company.CompanyId,
                                UserId = user.User.UserId,
                                DeviceId = authorize.DeviceId,
                                Token = "JWT TOKEN",
                                IPAddress = HttpContext.Connection.RemoteIpAddress.ToString(),
                                LastSeen = token.GeneratedDate,
                                TokenIssuedTime = token.GeneratedDate,
                                DeviceType = authorize.DeviceType,
                                DeviceVer = authorize.DeviceVer ?? "UNKNOWN",
                                DeviceName = authorize.DeviceName,
                                DeviceManufacturer = authorize.DeviceManufacturer,
                                DeviceModel = authorize.DeviceModel,
                                ClientVer = authorize.ClientVer
                            };
                            // The insert is only staged here. SaveChangesAsync below writes it, so
                            // both branches reach the database at the same point.
                            db.a_user_session.Add(sess);
                        }
                        // The session is saved before the permission payload is built, so it stays
                        // recorded even if a later lookup throws.
                        await db.SaveChangesAsync();
                        // This JsonAuth is the reply to the handheld. It reuses the request type
                        // to carry the token, app update details, permission flags and allowed
                        // locations.
                        JsonAuth auth = new JsonAuth()
                        {
                            DeviceId = authorize.DeviceId,
                            DeviceModel = authorize.DeviceModel,
                            DeviceManufacturer = authorize.DeviceManufacturer,
                            DeviceName = authorize.DeviceName,
                            DeviceType = authorize.DeviceType,
                            DeviceVer = authorize.DeviceVer,
                            ClientVer = authorize.ClientVer,
                            ApkVersion = user.User.a_warehouse.ApkVersion != null ? user.User.a_warehouse.ApkVersion : company.ApkVersion,
                            ApkLink = user.User.a_warehouse.ApkVersion != null ? AclHelper.UpdateApkUrl + user.User.a_warehouse.ApkVersion + ".apk" : AclHelper.UpdateApkUrl,
                            ApkUpdate = AclHelper.UpdateApkOnline,
                            Username = authorize.Username,
                            Token = token.Token,
                            ValidTill = token.ValidTill,
                            CompanyCode = company.Code,
                            EnableReceiving = AclHelper.hasApiAccess(authorize.Username, company.CompanyId, ActionType.Receiving.ToString(), ControllerType.Receiving.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                            EnablePutaway = AclHelper.hasApiAccess(authorize.Username, company.CompanyId, ActionType.Putaway.ToString(), ControllerType.Putaway.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                            EnablePicking = AclHelper.hasApiAccess(authorize.Username, company.CompanyId, ActionType.Picking.ToString(), ControllerType.Picking.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                            EnableGenerate = AclHelper.hasApiAccess(authorize.Username, company.CompanyId, ActionType.Generate.ToString(), ControllerType.Generate.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                            EnablePairing = AclHelper.hasApiAccess(authorize.Username, company.CompanyId, ActionType.Pairing.ToString(), ControllerType.Pairing.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                            EnablePacking = AclHelper.hasApiAccess(authorize.Username, company.CompanyId, ActionType.Packing.ToString(), ControllerType.Packing.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                            EnablePallet = AclHelper.hasApiAccess(authorize.Username, company.CompanyId, ActionType.Pallet.ToString(), ControllerType.Pallet.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                            EnableTransfer = AclHelper.hasApiAccess(authorize.Username, company.CompanyId, ActionType.Transfer.ToString(), ControllerType.OutboundTransfer.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                            EnableTransferPicking = AclHelper.hasApiAccess(authorize.Username, company.CompanyId, ActionType.TransferPicking.ToString(), ControllerType.TransferPicking.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                            EnableIssuance = AclHelper.hasApiAccess(authorize.Username, company.CompanyId, ActionType.Issuance.ToString(), ControllerType.Issuance.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                            EnableMergeSplit = AclHelper.hasApiAccess(authorize.Username, company.CompanyId, ActionType.MergeSplit.ToString(), ControllerType.MergeSplit.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                            EnableDisposal = AclHelper.hasApiAccess(authorize.Username, company.CompanyId, ActionType.Disposal.ToString(), ControllerType.Disposal.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                            EnableStockTake = AclHelper.hasApiAccess(authorize.Username, company.CompanyId, ActionType.StockTake.ToString(), ControllerType.StockTake.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                            EnableLoanReturn = AclHelper.hasApiAccess(authorize.Username, company.CompanyId, ActionType.LoanReturn.ToString(), ControllerType.LoanReturn.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                            EnableMarkSold = AclHelper.hasApiAccess(authorize.Username, company.CompanyId, ActionType.MarkSold.ToString(), ControllerType.MarkSold.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                            EnableSuggestion = company.EnableFIFOPickingValidation,
                            EnableProofOfDelivery = company.EnableProofOfDelivery,
                            EnableCsrPcr = AclHelper.hasApiAccess(authorize.Username, company.CompanyId, ActionType.CsrPcr.ToString(), ControllerType.CsrPcr.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                            EnableChargeOut = AclHelper.hasApiAccess(authorize.Username, company.CompanyId, ActionType.ChargeOut.ToString(), ControllerType.LoanReturn.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                            EnableReceivingPutaway = AclHelper.hasApiAccess(authorize.Username, company.CompanyId, ActionType.ReceivingPutaway.ToString(), ControllerType.ReceivingPutaway.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                            EnableTransferPutaway = AclHelper.hasApiAccess(authorize.Username, company.CompanyId, ActionType.TransferPutaway.ToString(), ControllerType.TransferPutaway.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                            EnableAdHocPairing = AclHelper.hasApiAccess(authorize.Username, company.CompanyId, ActionType.AdHocPairing.ToString(), ControllerType.AdHocPairing.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                            EnableAdjustment = AclHelper.hasApiAccess(authorize.Username, company.CompanyId, ActionType.Adjustment.ToString(), ControllerType.Adjustment.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                            EnableMigration = AclHelper.hasApiAccess(authorize.Username, company.CompanyId, ActionType.MigrationV3.ToString(), ControllerType.MigrationV3.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                            EnableSubWhTransfer = AclHelper.hasApiAccess(authorize.Username, company.CompanyId, ActionType.SubWhTransfer.ToString(), ControllerType.SubWhTransfer.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                            EnableSpaceUtilization = company.EnableSpaceUtilization,
                            EnableUOMConversion = company.EnableUOMConversion,
                            IsMLB = AclHelper.hasApiAccess(authorize.Username, company.CompanyId, ActionType.Mlb.ToString(), ControllerType.MLB.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                            IsNike = AclHelper.hasApiAccess(authorize.Username, company.CompanyId, ActionType.Nike.ToString(), ControllerType.Nike.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                            IsVS = AclHelper.hasApiAccess(authorize.Username, company.CompanyId, ActionType.VS.ToString(), ControllerType.VS.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                            IsRFID = company.EnableRFID,
                            Locations = AclHelper.GetWarehouseList(company.CompanyId, user.User.UserId, true).Select(x => new JsonLocation
                            {
                                Code = x.Code,
                                WarehouseId = x.WarehouseId,
                                Entity = x.a_entity.Code,
                                IsVSFA = x.IsTrackInventory,
                                LocationTypeId = x.LocationTypeId,
                                Description = x.Description
                            }).ToList(),
                            CompanyId = company.CompanyId,
                            CompanyName = company.Name

                        };
                        // Success is set only after every flag and the location list are built. An
                        // exception above returns no body from this action.
                        resp.AuthHeader = auth;
                        // Of the reply's flags, 26 come from one AclHelper.hasApiAccess call each,
                        // given the username as typed, the company id, an ActionType name, a
                        // ControllerType name and the client IP. EnableSuggestion (from
                        // EnableFIFOPickingValidation), EnableProofOfDelivery,
                        // EnableSpaceUtilization, EnableUOMConversion and IsRFID are copied from
                        // company settings. Locations lists the warehouses from GetWarehouseList,
                        // with IsVSFA taken from IsTrackInventory and Entity from each warehouse's
                        // entity code, so every returned warehouse needs an entity.
                        resp.Success = true;
                        resp.Message = "Successfully login";
                        // On success, the logger username is replaced with the stored username
                        // instead of the value the client typed.
                        Logger.Username = user.User.Username;
                        // The entry is filed under "HHT Login" with the real company id, while its
                        // text quotes the username as typed.
                        Logger.Log(company.CompanyId, "HHT Login", "User Login Successful [Username :" + authorize.Username + "]");
                    }
                    else
                    {
                        resp.Success = false;
                        // Same wording as the null-user branch, so the response does not show
                        // whether the account exists.
                        resp.Message = "Failed to login. Please check username and password!";
                        Logger.Username = authorize.Username;
                        Logger.Log(0, "HHT Login", "User Login Failed [Username :" + authorize.Username + "; Message : " + user.LoginMessage + " ]");
                    }
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "Failed to login. Please check username and password!";
                    Logger.Username = authorize.Username;
                    // GetUser returned null, so unlike the branch above there is no LoginMessage
                    // to add to the log text.
                    Logger.Log(0, "HHT Login", "User Login Failed [Username :" + authorize.Username + "]");
                }
            }

            // As in the other actions, a failure returns a body with Success false rather than a
            // failure status code.
            return new JsonResult(resp);
        }

        /// <summary>
        /// Auto login for a handheld that already holds a token. The Authorize attribute from
        /// Cyrivel.Api.Middleware runs before this action, and the identity comes from the user
        /// service rather than from credentials in the body. IgnoreApi = true leaves the action out
        /// of the generated API description. No new token is issued.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API for auto login")]
        [ApiExplorerSettings(IgnoreApi = true)]
        [Route("UpdateLogin")]
        [HttpPut]
        public async Task<JsonResult> UpdateLogin(JsonAuth authorize)
        {
            // Filled by one of the two branches below.
            JsonAuthResponse resp = new JsonAuthResponse();
            Cyrivel.Core.Helpers.LogHelper Logger = new Cyrivel.Core.Helpers.LogHelper() { Controller = "Authenticate", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = authorize.Username, Action = "UpdateLogin" };
            // Opened per request. It must stay open while the session's a_company and a_user
            // navigations are read for the reply.
            using (CyrivelDataEntities db = new CyrivelDataEntities())
            {
                // This is the username from the current token. authorize.Username is used only for
                // logging and is not checked against it.
                string currentUsername = _userService.GetUsername();
                // Looks up the session through the a_user navigation by username. Without a
                // session row from an earlier Login, auto login fails even with a valid token.
                Cyrivel.Data.Model.a_user_session session = await db.a_user_session.FirstOrDefaultAsync(x => x.a_user.Username == currentUsername);
                // Only the existence of a session row decides success here. The device fields in
                // the body are not compared with the stored ones.
                if (session != null)
                {
                    // LastSeen is server local time, as in Login.
                    session.LastSeen = DateTime.Now;
                    // DeviceId, IPAddress and TokenIssuedTime are left as they were. Only the
                    // descriptive device fields and LastSeen are refreshed.
                    session.DeviceType = authorize.DeviceType;
                    // Same "UNKNOWN" fallback as Login, so neither action stores a null DeviceVer.
                    session.DeviceVer = authorize.DeviceVer ?? "UNKNOWN";
                    session.DeviceName = authorize.DeviceName;
                    session.DeviceManufacturer = authorize.DeviceManufacturer;
                    session.DeviceModel = authorize.DeviceModel;
                    session.ClientVer = authorize.ClientVer;
                    db.Entry(session).State = System.Data.Entity.EntityState.Modified;
                    // The session is saved before the permissions are rebuilt. The flags are then
                    // worked out fresh, so permission changes since the last login take effect.
                    await db.SaveChangesAsync();
                    // The reply draws on two sources. The permission checks ask the user service
                    // for the username and company id on every call, while CompanyCode, the
                    // company flags, the APK fields and the location list come from the session's
                    // a_company and a_user. Unlike Login, ApkVersion is the company's and ApkLink
                    // is the bare UpdateApkUrl, and Token, ValidTill, Username and CompanyName are
                    // not set. session.a_company and session.a_user must resolve to rows, or
                    // building the reply throws after the save above.
                    JsonAuth auth = new JsonAuth()
                    {
                        CompanyCode = session.a_company.Code,
                        EnableReceiving = AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Receiving.ToString(), ControllerType.Receiving.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                        EnablePutaway = AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Putaway.ToString(), ControllerType.Putaway.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                        EnablePicking = AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Picking.ToString(), ControllerType.Picking.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                        EnablePairing = AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Pairing.ToString(), ControllerType.Pairing.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                        EnableGenerate = AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Generate.ToString(), ControllerType.Generate.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                        EnablePacking = AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Packing.ToString(), ControllerType.Packing.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                        EnablePallet = AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Pallet.ToString(), ControllerType.Pallet.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                        EnableTransfer = AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Transfer.ToString(), ControllerType.OutboundTransfer.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                        EnableTransferPicking = AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.TransferPicking.ToString(), ControllerType.TransferPicking.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                        EnableIssuance = AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Issuance.ToString(), ControllerType.Issuance.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                        EnableMergeSplit = AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.MergeSplit.ToString(), ControllerType.MergeSplit.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                        EnableDisposal = AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Disposal.ToString(), ControllerType.Disposal.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                        EnableStockTake = AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.StockTake.ToString(), ControllerType.StockTake.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                        EnableLoanReturn = AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.LoanReturn.ToString(), ControllerType.LoanReturn.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                        EnableMarkSold = AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.MarkSold.ToString(), ControllerType.MarkSold.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                        EnableCsrPcr = AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.CsrPcr.ToString(), ControllerType.CsrPcr.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                        EnableChargeOut = AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.ChargeOut.ToString(), ControllerType.LoanReturn.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                        EnableSuggestion = session.a_company.EnableFIFOPickingValidation,
                        EnableProofOfDelivery = session.a_company.EnableProofOfDelivery,
                        EnableReceivingPutaway = AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.ReceivingPutaway.ToString(), ControllerType.ReceivingPutaway.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                        EnableTransferPutaway = AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.TransferPutaway.ToString(), ControllerType.TransferPutaway.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                        EnableAdHocPairing = AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.AdHocPairing.ToString(), ControllerType.AdHocPairing.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                        EnableAdjustment = AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Adjustment.ToString(), ControllerType.Adjustment.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                        EnableMigration = AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.MigrationV3.ToString(), ControllerType.MigrationV3.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                        EnableSubWhTransfer = AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.SubWhTransfer.ToString(), ControllerType.SubWhTransfer.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                        EnableSpaceUtilization = session.a_company.EnableSpaceUtilization,
                        EnableUOMConversion = session.a_company.EnableUOMConversion,
                        IsMLB = AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Mlb.ToString(), ControllerType.MLB.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                        IsNike = AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Nike.ToString(), ControllerType.Nike.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                        IsVS = AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.VS.ToString(), ControllerType.VS.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                        IsRFID = session.a_company.EnableRFID,
                        Locations = AclHelper.GetWarehouseList(session.a_company.CompanyId, session.a_user.UserId, true).Select(x => new JsonLocation
                        {
                            Code = x.Code,
                            WarehouseId = x.WarehouseId,
                            Entity = x.a_entity.Code,
                            IsVSFA = x.IsTrackInventory,
                            LocationTypeId = x.LocationTypeId,
                            Description = x.Description
                        }).ToList(),
                        CompanyId = session.a_company.CompanyId,
                        ApkVersion = session.a_company.ApkVersion,
                        ApkLink = AclHelper.UpdateApkUrl,
                        ApkUpdate = AclHelper.UpdateApkOnline
                    };
                    // The reply is attached only after every permission call and the location
                    // query have finished.
                    resp.AuthHeader = auth;
                    resp.Success = true;
                    // On success, the message carries the user id rather than a text message.
                    resp.Message = string.Format("User id: {0}", _userService.GetUserId());
                    // The log uses the username from the body, not the one from the token.
                    Logger.Username = authorize.Username;
                    // The log entry's company is the session's CompanyId. A failed auto login uses
                    // 0 because there is no session to take one from.
                    Logger.Log(session.CompanyId, "HHT Login", "Auto Login Successful [Username :" + authorize.Username + "]");
                }
                else
                {
                    // No session row matched the token's username, so nothing is written and no
                    // permissions are returned.
                    resp.Success = false;
                    resp.Message = "Failed to login";
                    Logger.Username = authorize.Username;
                    // As in Login, failures log company 0 under "HHT Login".
                    Logger.Log(0, "HHT Login", "Auto Login Failed [Username :" + authorize.Username + "]");
                }
            }
            // Both outcomes return through this JsonResult. Exceptions from the save or the
            // permission lookups escape the action instead.
            return new JsonResult(resp);
        }
    }
}
