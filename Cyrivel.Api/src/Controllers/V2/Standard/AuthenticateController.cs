/*
 * Signs users in and issues JWTs, keeping one device-session record per login in a_user_session
 * through three anonymous endpoints and one authenticated refresh. ApiLogin and GetToken check
 * credentials with IUserService, generate a token through IJwtService, stamp the session with
 * fixed "Vendor Server" device values, and return the token in both the response headers and the
 * body. Login follows the same path but stores the device details the client sends. It returns a
 * JsonAuth payload of company settings, per-feature access flags from AclHelper.hasApiAccess and
 * the user's warehouse list. UpdateLogin skips the password check, finds the session for the
 * username IUserService reports, refreshes its device fields and rebuilds the same kind of
 * payload. Each action turns exceptions thrown inside its try block into a Success false body
 * carrying the exception message.
 */
using System;
using Swashbuckle.AspNetCore.Annotations;
using SwaggerTagAttribute = Swashbuckle.AspNetCore.Annotations.SwaggerTagAttribute;
using Cyrivel.Core.Helpers;
using Cyrivel.Api.Middleware;
using Cyrivel.Api.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using JsonDataClass;
using System.Linq;
using System.Threading.Tasks;
using Cyrivel.Data.Model;
using System.Data.Entity;

namespace Cyrivel.Api.Controllers.V2.Standard
{
    /// <summary>
    /// With ApiController, a request body that fails model validation is answered with an automatic
    /// 400 before any action runs. The route resolves to api/v2/Authenticate, so the actions are
    /// reached at paths such as api/v2/Authenticate/Login.
    /// </summary>
    [ApiController]
    [Route("api/v2/[controller]")]
    [SwaggerTag]
    public class AuthenticateController : ControllerBase
    {
        private readonly IConfiguration _configuration;
        /// <summary>
        /// GenerateToken returns an object whose Token, ValidTill and GeneratedDate are read by the
        /// login actions. GeneratedDate becomes the session's TokenIssuedTime.
        /// </summary>
        private readonly IJwtService _JwtUtility;
        /// <summary>
        /// Supplies GetUser for credential checks, and GetUsername, GetUserCompanyId and GetUserId
        /// for the caller of the authorized UpdateLogin action.
        /// </summary>
        private readonly IUserService _userService;
        /// <summary>
        /// Response header names written by ApiLogin and GetToken only. Login and UpdateLogin
        /// return the token solely inside the JSON body.
        /// </summary>
        private const string TOKEN_HEADER = "Token";
        private const string VALID_HEADER = "Valid-Till";
        /// <summary>
        /// Dependencies come from the ASP.NET Core container. Every action opens its own
        /// CyrivelDataEntities instead of taking one from here.
        /// </summary>
        public AuthenticateController(IConfiguration configuration,
        IUserService userService,
        IJwtService JwtUtility)
        {
            _configuration = configuration;
            _userService = userService;
            _JwtUtility = JwtUtility;
        }


        /// <summary>
        /// The action never sets a status code, and JsonResult defaults to 200. A failed login
        /// therefore also arrives as 200, with Success false in the body.
        /// </summary>
        [AllowAnonymous]
        [ProducesResponseType(StatusCodes.Status201Created)]
        [ProducesResponseType(StatusCodes.Status400BadRequest)]
        [Route("ApiLogin")]
        [HttpPost]
        public async Task<JsonResult> ApiLogin(JsonAuth authorize)
        {
            // Every branch below, including the catch, sets Success and Message on this object, so
            // the caller always gets a populated body.
            JsonApiLoginResponse resp = new JsonApiLoginResponse();
            // Only Log is called on the success path; Username is set on the LoginMessage failure
            // branch alone.
            LogHelper Logger = new LogHelper();

            // The try covers the credential check, token generation, database work and header
            // writes. Any exception from them becomes a Success false reply carrying ex.Message.
            try
            {
                // The context is disposed at the end of the block. The session row is loaded,
                // changed and saved through this one instance.
                using (CyrivelDataEntities db = new CyrivelDataEntities())
                {

                    // A null result means the credentials were not accepted at all. A non-null
                    // result with SuccessLogin false carries its own LoginMessage, which is passed
                    // to the client unchanged.
                    var user = _userService.GetUser(authorize.Username, authorize.Password);
                    if (user != null)
                    {
                        if (user.SuccessLogin)
                        {
                            DateTime loginTime = DateTime.Now;
                            // The token is made before the session is saved. If SaveChangesAsync
                            // later throws, this token is never returned and the client sees only
                            // the exception message.
                            var token = _JwtUtility.GenerateToken(user.User);
                            // This navigation chain throws if the user has no entity, the entity
                            // has no group or the group has no company. The catch then reports the
                            // NullReferenceException message.
                            var company = user.User.a_entity.a_entity_group.a_company;
                            //Update login for user
                            var session = await db.a_user_session.FirstOrDefaultAsync(x => x.UserId == user.User.UserId);
                            if (session != null)
                            {
                                // An existing row gets LastSeen from the server clock, while a new
                                // row below takes LastSeen from token.GeneratedDate.
                                session.LastSeen = DateTime.Now;
                                // These fixed strings overwrite whatever device details a previous
                                // Login call stored for this user.
                                session.DeviceType = "Vendor Server";
                                session.DeviceVer = "Vendor Server";
                                session.DeviceName = "Vendor Server";
                                session.DeviceManufacturer = "Vendor Server";
                                session.DeviceModel = "Vendor Server";
                                session.DeviceId = "Vendor Server";
                                session.ClientVer = "Vendor Server";
                                // RemoteIpAddress can be null, for example with an in-process test
                                // server. ToString then throws and the request ends in the catch.
                                session.IPAddress = HttpContext.Connection.RemoteIpAddress.ToString();
                                session.TokenIssuedTime = token.GeneratedDate;
                                // Setting Modified in Entity Framework 6 marks every property of
                                // the row as changed, so the UPDATE writes all columns.
                                db.Entry(session).State = System.Data.Entity.EntityState.Modified;
                            }
                            else
                            {
                                // The Token column receives the literal "JWT TOKEN", not the
                                // generated token, so the issued JWT is not stored in the session.
                                var newSession = new a_user_session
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
                                db.a_user_session.Add(newSession);
                            }
                            // One save commits either the update or the insert. The headers and
                            // body below are filled only after it succeeds.
                            await db.SaveChangesAsync();
                            // Headers.Add throws if a header with the same name is already on the
                            // response. Each action adds these two only once.
                            HttpContext.Response.Headers.Add(TOKEN_HEADER, token.Token);
                            HttpContext.Response.Headers.Add(VALID_HEADER, token.ValidTill.ToString());
                            resp.Token = token.Token; resp.ValidTill = token.ValidTill;
                            // This runs after the save. If the user has no warehouse, the session
                            // is already written but the reply is a failure with the exception
                            // message.
                            resp.WarehouseCode = user.User.a_warehouse.Code;
                            resp.Success = true;
                            resp.Message = $"Successfully login";

                            // A successful login is logged under the user's company id. Both
                            // failure branches below log with company id 0.
                            Logger.Log(company.CompanyId, "API Login", "User Login Successful [Username :" + authorize.Username + "]");
                        }
                        else
                        {
                            resp.Success = false;
                            resp.Message = user.LoginMessage;
                            Logger.Username = authorize.Username;
                            // This failure is logged under "HHT Login", not "API Login".
                            Logger.Log(0, "HHT Login", "User Login Failed [Username :" + authorize.Username + "; Message : " + user.LoginMessage + " ]");
                        }
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "Failed to login";
                        // Unlike the branch above, Logger.Username is not set before this log
                        // call.
                        Logger.Log(0, "API Login", "User login failed [Username :" + authorize.Username + "]");
                    }
                }
            }
            catch (System.Exception ex)
            {
                resp.Success = false;
                // The raw exception text, which may include database messages, is what the client
                // receives.
                resp.Message = ex.Message;
            }

            return new JsonResult(resp);
        }



        /// <summary>
        /// Same flow as ApiLogin, but the credentials arrive as separate form fields and the body
        /// has no ValidTill or WarehouseCode. The expiry is in the Valid-Till header only.
        /// </summary>
        [AllowAnonymous]
        [ProducesResponseType(StatusCodes.Status201Created)]
        [ProducesResponseType(StatusCodes.Status400BadRequest)]
        [Route("GetToken")]
        [HttpPost]
        public async Task<JsonResult> GetToken([FromForm] string username, [FromForm] string password)
        {
            // This response type has no ValidTill or WarehouseCode set below. The expiry reaches
            // the caller only through the Valid-Till header.
            JsonApiLoginResponseWithToken resp = new JsonApiLoginResponseWithToken();
            LogHelper Logger = new LogHelper();
            try
            {
                // As in ApiLogin, the session is read and saved through this one disposable
                // context.
                using (CyrivelDataEntities db = new CyrivelDataEntities())
                {
                    // Credentials come as form fields instead of a JsonAuth body. Null values
                    // go straight to GetUser.
                    var user = _userService.GetUser(username, password);
                    if (user != null)
                    {
                        if (user.SuccessLogin)
                        {
                            DateTime loginTime = DateTime.Now;
                            // The token exists before the save. A later failure discards it and
                            // returns the exception message.
                            var token = _JwtUtility.GenerateToken(user.User);
                            // A missing entity, group or company link throws here and is reported
                            // through the catch.
                            var company = user.User.a_entity.a_entity_group.a_company;
                            //Update login for user
                            var session = await db.a_user_session.FirstOrDefaultAsync(x => x.UserId == user.User.UserId);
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
                                // A null RemoteIpAddress throws here and is caught like any other
                                // failure.
                                session.IPAddress = HttpContext.Connection.RemoteIpAddress.ToString();
                                session.TokenIssuedTime = token.GeneratedDate;
                                db.Entry(session).State = System.Data.Entity.EntityState.Modified;
                            }
                            else
                            {
                                // The literal "JWT TOKEN" is stored in place of the real token
                                // value.
                                var newSession = new a_user_session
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
                                db.a_user_session.Add(newSession);
                            }
                            // Headers and the success body are written only after this save
                            // completes without throwing.
                            await db.SaveChangesAsync();
                            HttpContext.Response.Headers.Add(TOKEN_HEADER, token.Token);
                            HttpContext.Response.Headers.Add(VALID_HEADER, token.ValidTill.ToString());
                            resp.Success = true;
                            // Only the token string goes into the body; callers needing the expiry
                            // must read the Valid-Till header.
                            resp.Token = token.Token;
                            resp.Message = $"Successfully login";

                            Logger.Log(company.CompanyId, "API Login", "User Login Successful [Username :" + username + "]");
                        }
                        else
                        {
                            resp.Success = false;
                            resp.Message = user.LoginMessage;
                            Logger.Username = username;
                            // The failure is logged with company id 0 under the "HHT Login"
                            // category.
                            Logger.Log(0, "HHT Login", "User Login Failed [Username :" + username + "; Message : " + user.LoginMessage + " ]");
                        }
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "Failed to login";
                        // The caller gets the generic "Failed to login" text whether the username
                        // or the password was wrong.
                        Logger.Log(0, "API Login", "User login failed [Username :" + username + "]");
                    }
                }
            }
            catch (System.Exception ex)
            {
                resp.Success = false;
                // Exception text goes straight to the client as the message.
                resp.Message = ex.Message;
            }

            return new JsonResult(resp);
        }



        /// <summary>
        /// Login is the device-client sign-in. It records the device details supplied in JsonAuth
        /// and returns a JsonAuth payload with the token, company settings, access flags and
        /// warehouse locations.
        /// </summary>
        [AllowAnonymous]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("Login")]
        [HttpPost]
        public async Task<JsonResult> Login(JsonAuth authorize)
        {
            JsonAuthResponse resp = new JsonAuthResponse();
            // This initializer runs before the try. A null RemoteIpAddress throws here, the
            // exception escapes the action, and no Success false body is returned.
            LogHelper Logger = new LogHelper()
            {
                Controller = ControllerType.Authenticate.ToString(),
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = authorize.Username,
                Action = ActionType.Login.ToString()
            };
            try
            {
                using (CyrivelDataEntities db = new CyrivelDataEntities())
                {

                    // A null result gives "Incorrect username or password". A non-null result with
                    // SuccessLogin false passes LoginMessage through.
                    var user = _userService.GetUser(authorize.Username, authorize.Password);
                    if (user != null)
                    {
                        if (user.SuccessLogin)
                        {
                            // The token is created before the session save and returned only
                            // inside loginData. No response headers are set by this action.
                            var token = _JwtUtility.GenerateToken(user.User);
                            var company = user.User.a_entity.a_entity_group.a_company;
                            //Update login for user
                            var session = await db.a_user_session.FirstOrDefaultAsync(x => x.UserId == user.User.UserId);
                            // An existing row is overwritten with this device's details, so the
                            // most recent Login for a user replaces the earlier device
                            // information.
                            if (session != null)
                            {
                                session.LastSeen = DateTime.Now;
                                // Only null becomes "UNKNOWN"; an empty string from the client is
                                // stored as sent.
                                session.DeviceType = authorize.DeviceType == null ? "UNKNOWN" : authorize.DeviceType;
                                session.DeviceVer = authorize.DeviceVer == null ? "UNKNOWN" : authorize.DeviceVer;
                                session.DeviceName = authorize.DeviceName == null ? "UNKNOWN" : authorize.DeviceName;
                                session.DeviceManufacturer = authorize.DeviceManufacturer == null ? "UNKNOWN" : authorize.DeviceManufacturer;
                                session.DeviceModel = authorize.DeviceModel == null ? "UNKNOWN" : authorize.DeviceModel;
                                session.DeviceId = authorize.DeviceId == null ? "UNKNOWN" : authorize.DeviceId;
                                session.ClientVer = authorize.ClientVer == null ? "UNKNOWN" : authorize.ClientVer;
                                // A null RemoteIpAddress throws inside ToString before the
                                // comparison is reached, so the request ends in the catch.
                                session.IPAddress = HttpContext.Connection.RemoteIpAddress.ToString() == null ? "UNKNOWN" : HttpContext.Connection.RemoteIpAddress.ToString();
                                session.TokenIssuedTime = token.GeneratedDate;
                                // Marking the tracked row Modified makes Entity Framework 6 update
                                // every column on save.
                                db.Entry(session).State = EntityState.Modified;
                            }
                            else
                            {
                                // New rows take LastSeen and TokenIssuedTime from the token's
                                // GeneratedDate and store "JWT TOKEN" in place of the real token.
                                var newSession = new a_user_session
                                {
                                    CompanyId = company.CompanyId,
                                    UserId = user.User.UserId,
                                    DeviceId = authorize.DeviceId == null ? "UNKNOWN" : authorize.DeviceId,
                                    Token = "JWT TOKEN",
                                    IPAddress = HttpContext.Connection.RemoteIpAddress.ToString() == null ? "UNKNOWN" : HttpContext.Connection.RemoteIpAddress.ToString(),
                                    LastSeen = token.GeneratedDate,
                                    TokenIssuedTime = token.GeneratedDate,
                                    DeviceType = authorize.DeviceType == null ? "UNKNOWN" : authorize.DeviceType,
                                    DeviceVer = authorize.DeviceVer == null ? "UNKNOWN" : authorize.DeviceVer,
                                    DeviceName = authorize.DeviceName == null ? "UNKNOWN" : authorize.DeviceName,
                                    DeviceManufacturer = authorize.DeviceManufacturer == null ? "UNKNOWN" : authorize.DeviceManufacturer,
                                    DeviceModel = authorize.DeviceModel == null ? "UNKNOWN" : authorize.DeviceModel,
                                    ClientVer = authorize.ClientVer == null ? "UNKNOWN" : authorize.ClientVer
                                };
                                db.a_user_session.Add(newSession);
                            }
                            // The session must be saved before the payload is built. A failure
                            // while building it still leaves the session row updated.
                            await db.SaveChangesAsync();

                            // The device fields are echoed back exactly as received, so nulls stay
                            // null here even though the session row stored "UNKNOWN". Username is
                            // also the value typed by the client.
                            JsonAuth loginData = new JsonAuth()
                            {
                                DeviceId = authorize.DeviceId,
                                DeviceModel = authorize.DeviceModel,
                                DeviceManufacturer = authorize.DeviceManufacturer,
                                DeviceName = authorize.DeviceName,
                                DeviceType = authorize.DeviceType,
                                DeviceVer = authorize.DeviceVer,
                                ClientVer = authorize.ClientVer,
                                ApkVersion = company.ApkVersion,
                                ApkLink = AclHelper.UpdateApkUrl,
                                ApkUpdate = AclHelper.UpdateApkOnline,
                                Username = authorize.Username,
                                Token = token.Token,
                                ValidTill = token.ValidTill,
                                CompanyCode = company.Code,
                                EnableReceiving = AclHelper.hasApiAccess(authorize.Username, company.CompanyId, ActionType.Receiving.ToString(), ControllerType.Receiving.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                                EnablePutaway = AclHelper.hasApiAccess(authorize.Username, company.CompanyId, ActionType.PutAway.ToString(), ControllerType.PutAway.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                                EnablePicking = AclHelper.hasApiAccess(authorize.Username, company.CompanyId, ActionType.PickAndPack.ToString(), ControllerType.PickAndPack.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                                EnableGenerate = AclHelper.hasApiAccess(authorize.Username, company.CompanyId, ActionType.Generate.ToString(), ControllerType.Generate.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                                EnablePairing = AclHelper.hasApiAccess(authorize.Username, company.CompanyId, ActionType.Pairing.ToString(), ControllerType.Pairing.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                                EnablePacking = AclHelper.hasApiAccess(authorize.Username, company.CompanyId, ActionType.Pack.ToString(), ControllerType.Pack.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                                EnablePallet = AclHelper.hasApiAccess(authorize.Username, company.CompanyId, ActionType.Pallet.ToString(), ControllerType.Pallet.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                                EnableTransfer = AclHelper.hasApiAccess(authorize.Username, company.CompanyId, ActionType.Transfer.ToString(), ControllerType.Transfer.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                                EnableTransferPicking = AclHelper.hasApiAccess(authorize.Username, company.CompanyId, ActionType.TransferPick.ToString(), ControllerType.TransferPick.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                                EnableIssuance = AclHelper.hasApiAccess(authorize.Username, company.CompanyId, ActionType.Issuance.ToString(), ControllerType.Issuance.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                                EnableMergeSplit = AclHelper.hasApiAccess(authorize.Username, company.CompanyId, ActionType.MergeSplit.ToString(), ControllerType.MergeSplit.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                                EnableDisposal = AclHelper.hasApiAccess(authorize.Username, company.CompanyId, ActionType.Disposal.ToString(), ControllerType.Disposal.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                                EnableStockTake = AclHelper.hasApiAccess(authorize.Username, company.CompanyId, ActionType.StockTake.ToString(), ControllerType.StockTake.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                                EnableLoanReturn = AclHelper.hasApiAccess(authorize.Username, company.CompanyId, ActionType.LoanReturn.ToString(), ControllerType.LoanReturn.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                                EnableMarkSold = AclHelper.hasApiAccess(authorize.Username, company.CompanyId, ActionType.MarkSold.ToString(), ControllerType.MarkSold.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                                EnableSuggestion = company.EnableFIFOPickingValidation,
                                EnableProofOfDelivery = company.EnableProofOfDelivery,
                                EnableCsrPcr = AclHelper.hasApiAccess(authorize.Username, company.CompanyId, ActionType.CSR_PCR.ToString(), ControllerType.Customer.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                                EnableChargeOut = AclHelper.hasApiAccess(authorize.Username, company.CompanyId, ActionType.ChargeOut.ToString(), ControllerType.LoanReturn.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                                EnableReceivingPutaway = AclHelper.hasApiAccess(authorize.Username, company.CompanyId, ActionType.ReceivingPutaway.ToString(), ControllerType.ReceivingPutaway.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                                EnableTransferPutaway = AclHelper.hasApiAccess(authorize.Username, company.CompanyId, ActionType.TransferPutaway.ToString(), ControllerType.TransferPutaway.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                                EnableAdHocPairing = AclHelper.hasApiAccess(authorize.Username, company.CompanyId, ActionType.AdHocPairing.ToString(), ControllerType.AdHocPairing.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                                EnableAdjustment = AclHelper.hasApiAccess(authorize.Username, company.CompanyId, ActionType.Adjustment.ToString(), ControllerType.Adjustment.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                                EnableLocalSync = AclHelper.hasApiAccess(authorize.Username, company.CompanyId, ActionType.LocalSync.ToString(), ControllerType.Sync.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                                EnablePosReceiving = AclHelper.hasApiAccess(authorize.Username, company.CompanyId, ActionType.PosReceiving.ToString(), ControllerType.PosReceiving.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                                EnableTransferPairing = AclHelper.hasApiAccess(authorize.Username, company.CompanyId, ActionType.TransferPairing.ToString(), ControllerType.TransferPairing.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                                Warehouse = user.User.a_warehouse.Code,
                                EnableSpaceUtilization = company.EnableSpaceUtilization,
                                EnableUOMConversion = company.EnableUOMConversion,
                                IsRFID = company.EnableRFID,
                                Locations = AclHelper.GetWarehouseList(company.CompanyId, user.User.UserId).Select(x => new JsonLocation
                                {
                                    Code = x.Code,
                                    WarehouseId = x.WarehouseId,
                                    Entity = x.a_entity.Code
                                }).ToList(),
                                CompanyId = company.CompanyId,
                                CompanyName = company.Name
                            };

                            // AuthHeader carries the whole payload; resp itself holds only Success
                            // and Message besides it.
                            resp.AuthHeader = loginData;
                            resp.Success = true;
                            resp.Message = $"Successfully login";
                            // The logger switches to the stored username, which can differ from
                            // the typed one, for example in letter case.
                            Logger.Username = user.User.Username;
                            // Successful device logins are logged under the user's company id with
                            // the "HHT Login" category.
                            Logger.Log(company.CompanyId, "HHT Login", "User Login Successful [Username :" + authorize.Username + "]");
                        }
                        else
                        {
                            resp.Success = false;
                            resp.Message = user.LoginMessage;
                            Logger.Username = authorize.Username;
                            // Failed logins are logged with company id 0, since no company is
                            // resolved on this path.
                            Logger.Log(0, "HHT Login", "User Login Failed [Username :" + authorize.Username + "; Message : " + user.LoginMessage + " ]");
                        }
                    }
                    else
                    {
                        resp.Success = false;
                        // This action tells the client which kind of failure occurred in words,
                        // unlike the "Failed to login" text of ApiLogin and GetToken.
                        resp.Message = "Incorrect username or password";
                        Logger.Username = authorize.Username;
                        Logger.Log(0, "HHT Login", "User Login Failed [Username :" + authorize.Username + "]");
                    }
                }
            }
            catch (System.Exception ex)
            {
                resp.Success = false;
                // The exception message is returned to the device as the failure text.
                resp.Message = ex.Message;
            }

            return new JsonResult(resp);
        }
        /// <summary>
        /// The caller must present a valid token, and ApiExplorerSettings hides the action from the
        /// generated Swagger document.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API for auto login")]
        [ApiExplorerSettings(IgnoreApi = true)]
        [Route("UpdateLogin")]
        [HttpPut]
        public async Task<JsonResult> UpdateLogin(JsonAuth authorize)
        {
            JsonAuthResponse resp = new JsonAuthResponse();
            // As in Login, the initializer runs outside the try, so a null RemoteIpAddress or a
            // null body escapes as an unhandled exception.
            LogHelper Logger = new LogHelper()
            {
                Controller = ControllerType.Authenticate.ToString(),
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = authorize.Username,
                Action = ActionType.UpdateLogin.ToString()
            };
            try
            {
                using (CyrivelDataEntities db = new CyrivelDataEntities())
                {
                    // The identity comes from IUserService for the authenticated request, not from
                    // the body. authorize.Username is used only in log lines.
                    var username = _userService.GetUsername();
                    // The lookup goes through the a_user navigation by username and takes the
                    // first match without ordering. No row means "Failed to login".
                    var session = await db.a_user_session.FirstOrDefaultAsync(x => x.a_user.Username == username);
                    if (session != null)
                    {
                        session.LastSeen = DateTime.Now;
                        // DeviceType, DeviceName, DeviceManufacturer, DeviceModel and ClientVer
                        // are stored raw and may become null. Only DeviceVer falls back to
                        // "UNKNOWN".
                        session.DeviceType = authorize.DeviceType;
                        session.DeviceVer = authorize.DeviceVer == null ? "UNKNOWN" : authorize.DeviceVer;
                        session.DeviceName = authorize.DeviceName;
                        session.DeviceManufacturer = authorize.DeviceManufacturer;
                        session.DeviceModel = authorize.DeviceModel;
                        session.ClientVer = authorize.ClientVer;
                        // DeviceId, IPAddress, Token and TokenIssuedTime keep the values from the
                        // original login, and no new token is issued.
                        db.Entry(session).State = EntityState.Modified;

                        // The save runs before the payload is built. A failure in a later
                        // navigation or ACL call still leaves these device changes saved.
                        await db.SaveChangesAsync();

                        // Company settings come from the session's company, but the ACL flags use
                        // the company id from IUserService. The payload has no Token, ValidTill,
                        // Username or CompanyName, unlike the one built in Login.
                        JsonAuth loginData = new JsonAuth()
                        {
                            CompanyCode = session.a_company.Code,
                            EnableReceiving = AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Receiving.ToString(), ControllerType.Receiving.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                            EnablePutaway = AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.PutAway.ToString(), ControllerType.PutAway.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                            EnablePicking = AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.PickAndPack.ToString(), ControllerType.PickAndPack.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                            EnablePairing = AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Pairing.ToString(), ControllerType.Pairing.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                            EnableGenerate = AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Generate.ToString(), ControllerType.Generate.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                            EnablePacking = AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Pack.ToString(), ControllerType.Pack.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                            EnablePallet = AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Pallet.ToString(), ControllerType.Pallet.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                            EnableTransfer = AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Transfer.ToString(), ControllerType.Transfer.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                            EnableTransferPicking = AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.TransferPick.ToString(), ControllerType.TransferPick.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                            EnableIssuance = AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Issuance.ToString(), ControllerType.Issuance.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                            EnableMergeSplit = AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.MergeSplit.ToString(), ControllerType.MergeSplit.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                            EnableDisposal = AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Disposal.ToString(), ControllerType.Disposal.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                            EnableStockTake = AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.StockTake.ToString(), ControllerType.StockTake.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                            EnableLoanReturn = AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.LoanReturn.ToString(), ControllerType.LoanReturn.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                            EnableMarkSold = AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.MarkSold.ToString(), ControllerType.MarkSold.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                            EnableCsrPcr = AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.CSR_PCR.ToString(), ControllerType.Customer.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                            EnableChargeOut = AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.ChargeOut.ToString(), ControllerType.LoanReturn.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                            EnableSuggestion = session.a_company.EnableFIFOPickingValidation,
                            EnableProofOfDelivery = session.a_company.EnableProofOfDelivery,
                            EnableReceivingPutaway = AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.ReceivingPutaway.ToString(), ControllerType.ReceivingPutaway.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                            EnableTransferPutaway = AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.TransferPutaway.ToString(), ControllerType.TransferPutaway.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                            EnableAdHocPairing = AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.AdHocPairing.ToString(), ControllerType.AdHocPairing.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                            EnableAdjustment = AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Adjustment.ToString(), ControllerType.Adjustment.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                            EnableLocalSync = AclHelper.hasApiAccess(username, _userService.GetUserCompanyId(), ActionType.LocalSync.ToString(), ControllerType.Sync.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                            EnablePosReceiving = AclHelper.hasApiAccess(username, _userService.GetUserCompanyId(), ActionType.PosReceiving.ToString(), ControllerType.PosReceiving.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                            EnableTransferPairing = AclHelper.hasApiAccess(username, _userService.GetUserCompanyId(), ActionType.TransferPairing.ToString(), ControllerType.TransferPairing.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                            Warehouse = session.a_user.a_warehouse.Code,
                            EnableSpaceUtilization = session.a_company.EnableSpaceUtilization,
                            EnableUOMConversion = session.a_company.EnableUOMConversion,
                            IsRFID = session.a_company.EnableRFID,
                            Locations = AclHelper.GetWarehouseList(session.a_company.CompanyId, session.a_user.UserId).Select(x => new JsonLocation
                            {
                                Code = x.Code,
                                WarehouseId = x.WarehouseId,
                                Entity = x.a_entity.Code
                            }).ToList(),
                            CompanyId = session.a_company.CompanyId,
                            ApkVersion = session.a_company.ApkVersion,
                            ApkLink = AclHelper.UpdateApkUrl,
                            ApkUpdate = AclHelper.UpdateApkOnline
                        };
                        // The response reuses the JsonAuth shape from Login so the client can
                        // refresh its feature flags and settings.
                        resp.AuthHeader = loginData;
                        resp.Success = true;
                        // On success the message carries the caller's user id from IUserService
                        // instead of a fixed text.
                        resp.Message = $"User id: {_userService.GetUserId()}";
                        Logger.Username = authorize.Username;
                        // The log uses the session's CompanyId with the "HHT Login" category, but
                        // records the refresh as an auto login.
                        Logger.Log(session.CompanyId, "HHT Login", "Auto Login Successful [Username :" + authorize.Username + "]");
                    }
                    else
                    {
                        resp.Success = false;
                        // A missing session row for the authenticated username is reported as a
                        // plain login failure with company id 0 in the log.
                        resp.Message = "Failed to login";
                        Logger.Username = authorize.Username;
                        Logger.Log(0, "HHT Login", "Auto Login Failed [Username :" + authorize.Username + "]");
                    }
                }
            }
            catch (System.Exception ex)
            {
                resp.Success = false;
                // As in the other actions, the exception text becomes the message returned to the
                // client.
                resp.Message = ex.Message;
            }

            return new JsonResult(resp);
        }
    }
}
