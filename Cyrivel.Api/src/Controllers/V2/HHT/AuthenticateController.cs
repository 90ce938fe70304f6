/*
 * Authenticates handheld and server API clients and records one device session per user in the
 * a_user_session table. Each action asks the injected user service for the account, then branches
 * three ways: no account found, an account the service rejects (SuccessLogin false, with its
 * LoginMessage), or a successful login. On success the action updates the user's existing session
 * row or inserts a new one and saves it. Login and EmailLogin also issue a JWT and build a
 * JsonAuth payload with APK update details, per-feature access flags, company switches and the
 * user's warehouses; UpdateLogin rebuilds that payload for the user the service already knows,
 * without checking credentials. Every action opens its own CyrivelDataEntities context, and
 * exceptions inside the try block come back as Success false with the exception text as the
 * message.
 */
using Cyrivel.Api.Middleware;
using JsonDataClass;
using Cyrivel.Api.Models;
using Cyrivel.Core.Helpers;
using Cyrivel.Data.Model;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Swashbuckle.AspNetCore.Annotations;
using SwaggerTagAttribute = Swashbuckle.AspNetCore.Annotations.SwaggerTagAttribute;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Data.Entity;


namespace Cyrivel.Api.Controllers.V2.HHT
{
    /// <summary>
    /// Routed at api/v2/hht/Authenticate, because [controller] takes the class name without its
    /// Controller suffix. Every action returns a JsonResult built from a response object. No status
    /// code is set on it, so failed logins are reported through the Success flag and Message in a
    /// normal response, not through the status codes listed in the ProducesResponseType attributes.
    /// </summary>
    [Route("api/v2/hht/[controller]")]
    [ApiController]
    [SwaggerTag]
    public class AuthenticateController : ControllerBase
    {
        /// <summary>
        /// Set by the constructor. None of the actions below read it.
        /// </summary>
        private readonly IConfiguration _configuration;
        /// <summary>
        /// Issues the JWT in Login and EmailLogin. The result is used for its Token, ValidTill and
        /// GeneratedDate values.
        /// </summary>
        private readonly Services.IJwtService _JwtUtility;
        /// <summary>
        /// Verifies credentials for the login actions. UpdateLogin uses it instead to get the
        /// current username, company id and user id.
        /// </summary>
        private readonly Services.IUserService _userService;
        const string TOKEN_HEADER = "Token";
        const string VALID_HEADER = "Valid-Till";
        /// <summary>
        /// Dependencies come from the ASP.NET Core service container when each request creates the
        /// controller.
        /// </summary>
        public AuthenticateController(IConfiguration configuration, Services.IUserService userService, Services.IJwtService JwtUtility)
        {
            _configuration = configuration;
            _userService = userService;
            _JwtUtility = JwtUtility;
        }

        /// <summary>
        /// Credential check for server-to-server callers. It issues no token and returns only
        /// Success and Message. A user must pass the service check and also belong to user group 1,
        /// 2 or 3. The session row is then stamped with the fixed device string "Vendor Server" in
        /// place of real device details.
        /// </summary>
        [AllowAnonymous]
        [Route("ApiLogin")]
        [ProducesResponseType(201)]
        [ProducesResponseType(400)]
        [HttpPost]
        public async Task<JsonResult> ApiLogin(JsonAuth authorize)
        {
            JsonApiLoginResponse resp = new();
            // This logger is created with no controller, IP or username. Only the rejected-login
            // branch sets Username before logging.
            LogHelper Logger = new LogHelper();
            try
            {
                // The context is disposed when the using block ends, so the session change has to
                // be saved inside it.
                using (var db = new CyrivelDataEntities())
                {
                    // A null result means no matching account and gives the generic "Failed to
                    // login" message. A non-null result with SuccessLogin false carries the
                    // service's own rejection text in LoginMessage.
                    var user = _userService.GetUser(authorize.Username, authorize.Password);

                    if (user != null)
                    {
                        if (user.SuccessLogin)
                        {
                            // Only group ids 1, 2 and 3 go on. For example, a valid user in group
                            // 4 gets "User has no access to APIs", and no session row is written
                            // or changed.
                            if (user.User.a_user_group.UserGroupId == 3 || user.User.a_user_group.UserGroupId == 1 || user.User.a_user_group.UserGroupId == 2)
                            {
                                // The company is reached by following the user's entity, then its
                                // entity group, then the company. Its CompanyId goes on the new
                                // session row and on the success log entry.
                                var company = user.User.a_entity.a_entity_group.a_company;
                                // One session row per user is assumed. The first row matching the
                                // UserId is reused, so a repeat login overwrites the previous
                                // device details instead of adding another row.
                                var session = await db.a_user_session
                                                      .FirstOrDefaultAsync(x => x.UserId == user.User.UserId);
                                if (session != null)
                                {
                                    // LastSeen uses the server's local clock through DateTime.Now.
                                    session.LastSeen = DateTime.Now;
                                    session.DeviceType = "Vendor Server";
                                    session.DeviceVer = "Vendor Server";
                                    session.DeviceName = "Vendor Server";
                                    session.DeviceManufacturer = "Vendor Server";
                                    session.DeviceModel = "Vendor Server";
                                    session.DeviceId = "Vendor Server";
                                    session.ClientVer = "Vendor Server";
                                    // The caller's remote IP address is stored as text on each
                                    // login.
                                    session.IPAddress = HttpContext.Connection.RemoteIpAddress.ToString();
                                    // Marking the whole entity Modified makes Entity Framework
                                    // write every column, not only the ones changed above.
                                    db.Entry(session).State = EntityState.Modified;
                                }
                                else
                                {
                                    // First login for this user. CompanyId and UserId link the
                                    // row. No JWT exists in this action, so the Token column gets
                                    // the literal placeholder "JWT TOKEN". LastSeen and
                                    // TokenIssuedTime are left unset.
                                    var new_session = new a_user_session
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
                                    // Add only queues the insert. The SaveChangesAsync call below
                                    // commits it along with any update made in the other branch.
                                    db.a_user_session.Add(new_session);
                                }
                                // If the save throws, control skips the success fields and the log
                                // entry below, and the catch block reports the error.
                                await db.SaveChangesAsync();
                                resp.Success = true;
                                resp.Message = "Successfully login";

                                // Successful logins are logged under the user's real company id.
                                // The failure branches below use 0 because no company is trusted
                                // there.
                                Logger.Log(company.CompanyId, "API Login", "User Login Successful [Username :" + authorize.Username + "]");
                            }
                            else
                            {
                                // The account and password were valid, but the group check failed.
                                // The session table is not touched.
                                resp.Success = false;
                                resp.Message = "User has no access to APIs";

                                // Company id 0 marks a log entry with no company attached.
                                Logger.Log(0, "API Login", "User has no access to APIs [Username :" + authorize.Username + "]");
                            }
                        }
                        else
                        {
                            resp.Success = false;
                            // The service's explanation is passed through to the caller unchanged.
                            resp.Message = user.LoginMessage;

                            Logger.Username = authorize.Username;
                            // Username is set on the logger here, and the service's rejection
                            // message goes into the log text.
                            Logger.Log(0, "HHT Login", $"User Login Failed [Username :{authorize.Username}; Message : {user.LoginMessage} ]" );
                        }
                    }
                    else
                    {
                        // Nothing in the response separates an unknown username from a wrong
                        // password.
                        resp.Success = false;
                        resp.Message = "Failed to login";

                        // Logs the attempted username only.
                        Logger.Log(0, "API Login", "User login failed [Username :" + authorize.Username + "]");
                    }
                }
            }
            catch (Exception ex)
            {
                // The raw exception message goes into the response. No log entry is written on
                // this path.
                resp.Success = false;
                resp.Message = ex.Message;
            }

            // A single exit point, so every outcome inside the try, including exceptions, uses the
            // same JSON shape.
            return new JsonResult(resp);
        }

        /// <summary>
        /// Main handheld login. It checks the username and password, issues a JWT, and records the
        /// device in the user's session row. It returns a JsonAuth payload with the token, its
        /// expiry, APK update details, one access flag per feature, company switches and the user's
        /// warehouses.
        /// </summary>
        [AllowAnonymous]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("Login")]
        [ProducesResponseType(201)]
        [ProducesResponseType(400)]
        [HttpPost]
        public async Task<JsonResult> Login(JsonAuth authorize)
        {
            JsonAuthResponse resp = new();
            // The logger is filled in before the try block with controller, action, client IP and
            // the submitted username. The success branch later replaces Username with the stored
            // account name.
            LogHelper Logger = new LogHelper
            {
                Controller = "Authenticate",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = authorize.Username,
                Action = "Login"
            };
            try
            {
                using (var db = new CyrivelDataEntities())
                {
                    // The three outcomes match ApiLogin: null, rejected with LoginMessage, or
                    // success. This action has no group check.
                    var user = _userService.GetUser(authorize.Username, authorize.Password);

                    if (user != null)
                    {
                        if (user.SuccessLogin)
                        {
                            // The token is made before the session is written, so its
                            // GeneratedDate can stamp TokenIssuedTime, and LastSeen on a new row.
                            // Its Token and ValidTill go to the client in the payload.
                            var token = _JwtUtility.GenerateToken(user.User);
                            var company = user.User.a_entity.a_entity_group.a_company;
                            var session = await db.a_user_session
                                                  .FirstOrDefaultAsync(x => x.UserId == user.User.UserId);
                            if (session != null)
                            {
                                session.LastSeen = DateTime.Now;
                                session.DeviceType = authorize.DeviceType;
                                // A null DeviceVer is stored as "UNKNOWN". The other device fields
                                // are copied from the request as they are, including nulls.
                                session.DeviceVer = authorize.DeviceVer ?? "UNKNOWN";
                                session.DeviceName = authorize.DeviceName;
                                session.DeviceManufacturer = authorize.DeviceManufacturer;
                                session.DeviceModel = authorize.DeviceModel;
                                session.DeviceId = authorize.DeviceId;
                                session.ClientVer = authorize.ClientVer;
                                session.IPAddress = HttpContext.Connection.RemoteIpAddress.ToString();
                                // TokenIssuedTime is reset on every login to the new token's
                                // GeneratedDate.
                                session.TokenIssuedTime = token.GeneratedDate;
                                // The Token column holds the client's FirebaseToken when one is
                                // sent, and the "JWT TOKEN" placeholder otherwise. The JWT itself
                                // is never stored here. The insert branch below does not read
                                // FirebaseToken.
                                if (string.IsNullOrEmpty(authorize.FirebaseToken))
                                    session.Token = "JWT TOKEN";
                                else
                                    session.Token = authorize.FirebaseToken;
                                // All columns are written, as in ApiLogin.
                                db.Entry(session).State = EntityState.Modified;
                            }
                            else
                            {
                                // New row for the user's first login. Both LastSeen and
                                // TokenIssuedTime take the token's GeneratedDate, while the update
                                // branch uses DateTime.Now for LastSeen.
                                var new_session = new a_user_session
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
                                // Queued here and committed by the SaveChangesAsync call that
                                // follows.
                                db.a_user_session.Add(new_session);
                            }
                            // The session is committed before the payload is built. If building
                            // the payload throws, the saved session stays, but the caller still
                            // gets Success false.
                            await db.SaveChangesAsync();
                            // JsonAuth is reused as the response payload, and the request's device
                            // fields are echoed back. If the user's warehouse has an ApkVersion V,
                            // that version is sent and the link becomes UpdateApkUrl + V + ".apk".
                            // Otherwise the company's ApkVersion is used the same way. Each Enable
                            // flag is its own AclHelper.hasApiAccess call with a username, company
                            // id, action and controller enum names as strings, and client IP.
                            // EnableSuggestion comes from the company's FIFO picking setting.
                            // Locations are the warehouses from GetWarehouseList with false as the
                            // third argument, each mapped to a JsonLocation.
                            var authheader = new JsonAuth
                            {
                                DeviceId = authorize.DeviceId,
                                DeviceModel = authorize.DeviceModel,
                                DeviceManufacturer = authorize.DeviceManufacturer,
                                DeviceName = authorize.DeviceName,
                                DeviceType = authorize.DeviceType,
                                DeviceVer = authorize.DeviceVer,
                                ClientVer = authorize.ClientVer,
                                ApkVersion = user.User.a_warehouse.ApkVersion != null ? user.User.a_warehouse.ApkVersion : company.ApkVersion,
                                ApkLink = user.User.a_warehouse.ApkVersion != null ? AclHelper.UpdateApkUrl + user.User.a_warehouse.ApkVersion + ".apk" : AclHelper.UpdateApkUrl + company.ApkVersion + ".apk",
                                Apk2Version = company.Apk2Version,
                                ApkLink2 = AclHelper.UpdateApkUrl2,
                                ApkUpdate = AclHelper.UpdateApkOnline,
                                UserId = user.User.UserId,
                                Username = authorize.Username,
                                Token = token.Token,
                                ValidTill = token.ValidTill,
                                CompanyCode = company.Code,
                                EnableAutoMarkSold = AclHelper.hasApiAccess(authorize.Username, company.CompanyId, ActionType.AutoMarkAsSold.ToString(), ControllerType.AutoMarkAsSold.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                                EnableReceiving = AclHelper.hasApiAccess(authorize.Username, company.CompanyId, ActionType.ASN.ToString(), ControllerType.Receiving.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                                EnablePutaway = AclHelper.hasApiAccess(authorize.Username, company.CompanyId, ActionType.Putaway.ToString(), ControllerType.Putaway.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                                EnablePicking = AclHelper.hasApiAccess(authorize.Username, company.CompanyId, ActionType.Picking.ToString(), ControllerType.Picking.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                                EnableGenerate = AclHelper.hasApiAccess(authorize.Username, company.CompanyId, ActionType.LpnGenerate.ToString(), ControllerType.LpnGenerate.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                                EnablePairing = AclHelper.hasApiAccess(authorize.Username, company.CompanyId, ActionType.PairingEpc.ToString(), ControllerType.PairingLpn.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                                EnableFreePairing = AclHelper.hasApiAccess(authorize.Username, company.CompanyId, ActionType.PairingLpn.ToString(), ControllerType.PairingEpc.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                                EnablePacking = AclHelper.hasApiAccess(authorize.Username, company.CompanyId, ActionType.Packing.ToString(), ControllerType.Packing.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                                EnablePallet = AclHelper.hasApiAccess(authorize.Username, company.CompanyId, ActionType.Pallet.ToString(), ControllerType.Pallet.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                                EnableTransfer = AclHelper.hasApiAccess(authorize.Username, company.CompanyId, ActionType.Transfer.ToString(), ControllerType.TransferReceiving.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                                EnableTransferPicking = AclHelper.hasApiAccess(authorize.Username, company.CompanyId, ActionType.TransferPicking.ToString(), ControllerType.TransferPicking.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                                EnableIssuance = AclHelper.hasApiAccess(authorize.Username, company.CompanyId, ActionType.Issuance.ToString(), ControllerType.Issuance.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                                EnableMergeSplit = AclHelper.hasApiAccess(authorize.Username, company.CompanyId, ActionType.MergeSplit.ToString(), ControllerType.MergeSplit.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                                EnableDisposal = AclHelper.hasApiAccess(authorize.Username, company.CompanyId, ActionType.Disposal.ToString(), ControllerType.Disposal.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                                EnableStockTake = AclHelper.hasApiAccess(authorize.Username, company.CompanyId, ActionType.Stocktake.ToString(), ControllerType.Stocktake.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                                EnableLoanReturn = AclHelper.hasApiAccess(authorize.Username, company.CompanyId, ActionType.LoanReturn.ToString(), ControllerType.LoanReturn.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                                EnableMarkSold = AclHelper.hasApiAccess(authorize.Username, company.CompanyId, ActionType.MarkAsSold.ToString(), ControllerType.MarkAsSold.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                                EnableSuggestion = company.EnableFIFOPickingValidation,
                                EnableProofOfDelivery = company.EnableProofOfDelivery,
                                EnableCsrPcr = AclHelper.hasApiAccess(authorize.Username, company.CompanyId, ActionType.CSR.ToString(), ControllerType.CSR.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                                EnableChargeOut = AclHelper.hasApiAccess(authorize.Username, company.CompanyId, ActionType.ChargeOut.ToString(), ControllerType.LoanReturn.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                                EnableReceivingPutaway = AclHelper.hasApiAccess(authorize.Username, company.CompanyId, ActionType.ReceivingPutaway.ToString(), ControllerType.ReceivingPutaway.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                                EnableTransferPutaway = AclHelper.hasApiAccess(authorize.Username, company.CompanyId, ActionType.TransferPutaway.ToString(), ControllerType.TransferPutaway.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                                EnableAdHocPairing = AclHelper.hasApiAccess(authorize.Username, company.CompanyId, ActionType.ALevelPairing.ToString(), ControllerType.ALevelPairing.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                                EnableAdjustment = AclHelper.hasApiAccess(authorize.Username, company.CompanyId, ActionType.Adjustment.ToString(), ControllerType.Adjustment.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                                EnableSalesReturn = AclHelper.hasApiAccess(authorize.Username, company.CompanyId, ActionType.SellerReturn.ToString(), ControllerType.SellerReturn.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                                EnableMigration = AclHelper.hasApiAccess(authorize.Username, company.CompanyId, ActionType.Migration.ToString(), ControllerType.Migration.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                                EnableRegister = AclHelper.hasApiAccess(authorize.Username, company.CompanyId, ActionType.Register.ToString(), ControllerType.Register.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                                EnableAmendment = AclHelper.hasApiAccess(user.User.Username, company.CompanyId, ActionType.Amendment.ToString(), ControllerType.Amendment.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                                EnableTagConversion = AclHelper.hasApiAccess(user.User.Username, company.CompanyId, ActionType.TagConversion.ToString(), ControllerType.TagConversion.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                                EnableSpaceUtilization = company.EnableSpaceUtilization,
                                EnableUOMConversion = company.EnableUOMConversion,
                                IsRFID = company.EnableRFID,
                                Locations = AclHelper.GetWarehouseList(company.CompanyId, user.User.UserId, false)
                                                     .Select(x => new JsonLocation
                                                     {
                                                         Code = x.Code,
                                                         WarehouseId = x.WarehouseId,
                                                         EntityId = x.EntityId,
                                                         Entity = x.a_entity.Code,
                                                         LocationTypeId = x.LocationTypeId,
                                                         Description = x.Description
                                                     }).ToList(),
                                CompanyId = company.CompanyId,
                                CompanyName = company.Name
                            };
                            // Set only after the payload is fully built, so a failed response
                            // never carries a partial AuthHeader.
                            resp.AuthHeader = authheader;
                            resp.Success = true;
                            resp.Message = "Successfully login";

                            // The success log entry uses the stored account's Username, while the
                            // message text still quotes the submitted name.
                            Logger.Username = user.User.Username;
                            Logger.Log(company.CompanyId, "HHT Login", "User Login Successful [Username :" + authorize.Username + "]" );
                        }
                        else
                        {
                            // Rejected by the service. No token is issued and the session is not
                            // touched.
                            resp.Success = false;
                            resp.Message = user.LoginMessage;

                            Logger.Username = authorize.Username;
                            // The service's reason is included in the log entry.
                            Logger.Log(0, "HHT Login", $"User Login Failed [Username :{authorize.Username}; Message : {user.LoginMessage} ]" );
                        }
                    }
                    else
                    {
                        resp.Success = false;
                        // Unknown credentials get one generic message, which does not say whether
                        // the username or the password was wrong.
                        resp.Message = "Incorrect username or password";

                        Logger.Username = authorize.Username;
                        // Logged under company id 0, as in the other failure branches.
                        Logger.Log(0, "HHT Login", $"User Login Failed [Username :{authorize.Username}]" );
                    }
                }
            }
            catch (Exception ex)
            {
                // Also catches failures from token generation, the session save and each access
                // check in the payload.
                resp.Success = false;
                resp.Message = ex.Message;
            }

            // Returns the response object, with AuthHeader filled only on success.
            return new JsonResult(resp);
        }

        /// <summary>
        /// Same flow as Login, except the account is found by email: the Username field of the
        /// request holds the email address. ApiExplorerSettings with IgnoreApi set to true keeps
        /// this action out of the generated API description, although it stays routed at
        /// EmailLogin.
        /// </summary>
        [AllowAnonymous]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("EmailLogin")]
        [ApiExplorerSettings(IgnoreApi = true)]
        [HttpPost]
        public async Task<JsonResult> EmailLogin(JsonAuth authorize)
        {
            JsonAuthResponse resp = new();
            LogHelper Logger = new LogHelper
            {
                Controller = "Authenticate",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = authorize.Username,
                Action = "Login"
            };
            try
            {
                // A separate context per request, disposed when the using block ends.
                using (var db = new CyrivelDataEntities())
                {
                    // GetUserByEmail takes the same values as GetUser. It is given
                    // authorize.Username, which here holds an email, and returns the same result
                    // shape.
                    var user = _userService.GetUserByEmail(authorize.Username, authorize.Password);

                    if (user != null)
                    {
                        if (user.SuccessLogin)
                        {
                            // The JWT is issued before the session is saved so GeneratedDate can
                            // stamp the row.
                            var token = _JwtUtility.GenerateToken(user.User);
                            var company = user.User.a_entity.a_entity_group.a_company;
                            // The session is looked up by the resolved UserId, not by the email,
                            // so email and username logins share one row per user.
                            var session = await db.a_user_session
                                                  .FirstOrDefaultAsync(x => x.UserId == user.User.UserId);
                            if (session != null)
                            {
                                session.LastSeen = DateTime.Now;
                                session.DeviceType = authorize.DeviceType;
                                // A null DeviceVer becomes "UNKNOWN", matching Login.
                                session.DeviceVer = authorize.DeviceVer ?? "UNKNOWN";
                                session.DeviceName = authorize.DeviceName;
                                session.DeviceManufacturer = authorize.DeviceManufacturer;
                                session.DeviceModel = authorize.DeviceModel;
                                session.DeviceId = authorize.DeviceId;
                                session.ClientVer = authorize.ClientVer;
                                session.IPAddress = HttpContext.Connection.RemoteIpAddress.ToString();
                                // Only TokenIssuedTime changes for the token. This branch never
                                // writes the Token column, so a FirebaseToken saved by an earlier
                                // Login stays in place.
                                session.TokenIssuedTime = token.GeneratedDate;
                                // Marks the whole row Modified so every column is written on save.
                                db.Entry(session).State = EntityState.Modified;
                            }
                            else
                            {
                                // A new row gets the "JWT TOKEN" placeholder, and its LastSeen and
                                // TokenIssuedTime come from the token's GeneratedDate.
                                var new_session = new a_user_session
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
                                // Committed by the save that follows.
                                db.a_user_session.Add(new_session);
                            }
                            // The session is saved before the payload is built, as in Login.
                            await db.SaveChangesAsync();
                            // Differences from Login: ApkVersion always comes from the company,
                            // and ApkLink is the plain UpdateApkUrl with no version or ".apk"
                            // added. Username is the stored account name, so an email login learns
                            // its username. Fewer access flags are computed, all keyed by the
                            // stored username. Locations omit EntityId, and UserId and the second
                            // APK fields are left unset.
                            var authheader = new JsonAuth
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
                                Username = user.User.Username,
                                Token = token.Token,
                                ValidTill = token.ValidTill,
                                CompanyCode = company.Code,
                                EnableReceiving = AclHelper.hasApiAccess(user.User.Username, company.CompanyId, ActionType.ASN.ToString(), ControllerType.Receiving.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                                EnablePutaway = AclHelper.hasApiAccess(user.User.Username, company.CompanyId, ActionType.Putaway.ToString(), ControllerType.Putaway.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                                EnablePicking = AclHelper.hasApiAccess(user.User.Username, company.CompanyId, ActionType.Picking.ToString(), ControllerType.Picking.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                                EnableGenerate = AclHelper.hasApiAccess(user.User.Username, company.CompanyId, ActionType.LpnGenerate.ToString(), ControllerType.LpnGenerate.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                                EnablePairing = AclHelper.hasApiAccess(user.User.Username, company.CompanyId, ActionType.PairingEpc.ToString(), ControllerType.PairingLpn.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                                EnableFreePairing = AclHelper.hasApiAccess(user.User.Username, company.CompanyId, ActionType.PairingLpn.ToString(), ControllerType.PairingEpc.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                                EnablePacking = AclHelper.hasApiAccess(user.User.Username, company.CompanyId, ActionType.Packing.ToString(), ControllerType.Packing.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                                EnablePallet = AclHelper.hasApiAccess(user.User.Username, company.CompanyId, ActionType.Pallet.ToString(), ControllerType.Pallet.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                                EnableTransfer = AclHelper.hasApiAccess(user.User.Username, company.CompanyId, ActionType.Transfer.ToString(), ControllerType.TransferReceiving.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                                EnableTransferPicking = AclHelper.hasApiAccess(user.User.Username, company.CompanyId, ActionType.TransferPicking.ToString(), ControllerType.TransferPicking.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                                EnableIssuance = AclHelper.hasApiAccess(user.User.Username, company.CompanyId, ActionType.Issuance.ToString(), ControllerType.Issuance.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                                EnableMergeSplit = AclHelper.hasApiAccess(user.User.Username, company.CompanyId, ActionType.MergeSplit.ToString(), ControllerType.MergeSplit.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                                EnableDisposal = AclHelper.hasApiAccess(user.User.Username, company.CompanyId, ActionType.Disposal.ToString(), ControllerType.Disposal.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                                EnableStockTake = AclHelper.hasApiAccess(user.User.Username, company.CompanyId, ActionType.Stocktake.ToString(), ControllerType.Stocktake.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                                EnableLoanReturn = AclHelper.hasApiAccess(user.User.Username, company.CompanyId, ActionType.LoanReturn.ToString(), ControllerType.LoanReturn.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                                EnableMarkSold = AclHelper.hasApiAccess(user.User.Username, company.CompanyId, ActionType.MarkAsSold.ToString(), ControllerType.MarkAsSold.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                                EnableSuggestion = company.EnableFIFOPickingValidation,
                                EnableProofOfDelivery = company.EnableProofOfDelivery,
                                EnableCsrPcr = AclHelper.hasApiAccess(user.User.Username, company.CompanyId, ActionType.CSR.ToString(), ControllerType.CSR.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                                EnableChargeOut = AclHelper.hasApiAccess(user.User.Username, company.CompanyId, ActionType.ChargeOut.ToString(), ControllerType.LoanReturn.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                                EnableReceivingPutaway = AclHelper.hasApiAccess(user.User.Username, company.CompanyId, ActionType.ReceivingPutaway.ToString(), ControllerType.ReceivingPutaway.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                                EnableTransferPutaway = AclHelper.hasApiAccess(user.User.Username, company.CompanyId, ActionType.TransferPutaway.ToString(), ControllerType.TransferPutaway.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                                EnableAdHocPairing = AclHelper.hasApiAccess(user.User.Username, company.CompanyId, ActionType.ALevelPairing.ToString(), ControllerType.ALevelPairing.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                                EnableAdjustment = AclHelper.hasApiAccess(user.User.Username, company.CompanyId, ActionType.Adjustment.ToString(), ControllerType.Adjustment.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                                EnableMigration = AclHelper.hasApiAccess(user.User.Username, company.CompanyId, ActionType.Migration.ToString(), ControllerType.Migration.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                                EnableSpaceUtilization = company.EnableSpaceUtilization,
                                EnableUOMConversion = company.EnableUOMConversion,
                                IsRFID = company.EnableRFID,
                                Locations = AclHelper.GetWarehouseList(company.CompanyId, user.User.UserId, false)
                                                     .Select(x => new JsonLocation
                                                     {
                                                         Code = x.Code,
                                                         WarehouseId = x.WarehouseId,
                                                         Entity = x.a_entity.Code,
                                                         LocationTypeId = x.LocationTypeId,
                                                         Description = x.Description
                                                     }).ToList(),
                                CompanyId = company.CompanyId,
                                CompanyName = company.Name
                            };
                            // AuthHeader is set only once the whole payload has been built.
                            resp.AuthHeader = authheader;
                            resp.Success = true;
                            resp.Message = "Successfully login";

                            // The logger switches to the stored username for the success entry.
                            Logger.Username = user.User.Username;
                            // The log message quotes the email exactly as it was submitted.
                            Logger.Log(company.CompanyId, "HHT Login", "User Login Successful [Username :" + authorize.Username + "]" );

                        }
                        else
                        {
                            // The service rejected the account, so no token is made and the
                            // session is untouched.
                            resp.Success = false;
                            resp.Message = user.LoginMessage;

                            Logger.Username = authorize.Username;
                            // The log entry records the submitted email and the service's reason.
                            Logger.Log(0, "HHT Login", $"User Login Failed [Username :{authorize.Username}; Message : {user.LoginMessage} ]" );

                        }
                    }
                    else
                    {
                        resp.Success = false;
                        // Same generic message as Login, so the response does not say which part
                        // of the credentials failed.
                        resp.Message = "Incorrect username or password";

                        Logger.Username = authorize.Username;
                        // Company id 0 marks an entry with no company attached.
                        Logger.Log(0, "HHT Login", $"User Login Failed [Username :{authorize.Username}]" );
                    }
                }
            }
            catch (Exception ex)
            {
                // The raw exception text goes to the client.
                resp.Success = false;
                resp.Message = ex.Message;
            }

            // Single JSON exit, the same as the other actions.
            return new JsonResult(resp);
        }


        /// <summary>
        /// Auto-login over PUT. No password is checked. The user is whoever the user service
        /// reports for the current request. The action refreshes that user's session device fields
        /// and rebuilds the feature payload. No new JWT is issued, so the payload carries no Token
        /// or ValidTill.
        /// </summary>
        [AllowAnonymous]
        [SwaggerOperation(Summary = "API for auto login")]
        [Route("UpdateLogin")]
        [ApiExplorerSettings(IgnoreApi = true)]
        [HttpPut]
        public async Task<JsonResult> UpdateLogin(JsonAuth authorize)
        {
            JsonAuthResponse resp = new();
            // Action is set to "UpdateLogin" for these log entries. The username comes from the
            // request body.
            LogHelper Logger = new LogHelper
            {
                Controller = "Authenticate",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = authorize.Username,
                Action = "UpdateLogin"
            };
            try
            {
                using (var db = new CyrivelDataEntities())
                {
                    // This username, not the one in the request body, decides which session is
                    // updated.
                    var username = _userService.GetUsername();
                    // A null or empty username skips the query and leads to the "Failed to login"
                    // branch. The lookup goes through the session's a_user navigation, so only a
                    // user who already has a session row can auto-login.
                    var session = string.IsNullOrEmpty(username) ? null : await db.a_user_session
                                          .FirstOrDefaultAsync(x => x.a_user.Username == username);
                    // Without an existing session row there is nothing to refresh, and the action
                    // reports failure.
                    if (session != null)
                    {
                        // LastSeen moves to the current server time. The token times are left
                        // alone because no new token is issued.
                        session.LastSeen = DateTime.Now;
                        session.DeviceType = authorize.DeviceType;
                        // A null DeviceVer becomes "UNKNOWN", as in the login actions.
                        session.DeviceVer = authorize.DeviceVer ?? "UNKNOWN";
                        session.DeviceName = authorize.DeviceName;
                        session.DeviceManufacturer = authorize.DeviceManufacturer;
                        session.DeviceModel = authorize.DeviceModel;
                        // DeviceId, IPAddress and Token are not assigned in this action, so they
                        // keep their stored values.
                        session.ClientVer = authorize.ClientVer;

                        // Marks every column for writing, including the unchanged ones.
                        db.Entry(session).State = EntityState.Modified;

                        // The session is saved before the payload is built.
                        await db.SaveChangesAsync();
                        // Company switches, APK version and Locations come from the session's
                        // company and user. Each access flag instead calls GetUsername and
                        // GetUserCompanyId again from the user service. Locations also carry
                        // IsVSFA, taken from the warehouse's IsTrackInventory. ApkLink is the
                        // plain UpdateApkUrl.
                        var authheader = new JsonAuth
                        {
                            CompanyCode = session.a_company.Code,
                            EnableReceiving = AclHelper.hasApiAccess(_userService.GetUsername(),_userService.GetUserCompanyId(), ActionType.ASN.ToString(), ControllerType.Receiving.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                            EnablePutaway = AclHelper.hasApiAccess(_userService.GetUsername(),_userService.GetUserCompanyId(), ActionType.Putaway.ToString(), ControllerType.Putaway.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                            EnablePicking = AclHelper.hasApiAccess(_userService.GetUsername(),_userService.GetUserCompanyId(), ActionType.Picking.ToString(), ControllerType.Picking.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                            EnablePairing = AclHelper.hasApiAccess(_userService.GetUsername(),_userService.GetUserCompanyId(), ActionType.PairingEpc.ToString(), ControllerType.PairingLpn.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                            EnableGenerate = AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.LpnGenerate.ToString(), ControllerType.LpnGenerate.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                            EnablePacking = AclHelper.hasApiAccess(_userService.GetUsername(),_userService.GetUserCompanyId(), ActionType.Packing.ToString(), ControllerType.Packing.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                            EnablePallet = AclHelper.hasApiAccess(_userService.GetUsername(),_userService.GetUserCompanyId(), ActionType.Pallet.ToString(), ControllerType.Pallet.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                            EnableTransfer = AclHelper.hasApiAccess(_userService.GetUsername(),_userService.GetUserCompanyId(), ActionType.Transfer.ToString(), ControllerType.TransferReceiving.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                            EnableTransferPicking = AclHelper.hasApiAccess(_userService.GetUsername(),_userService.GetUserCompanyId(), ActionType.TransferPicking.ToString(), ControllerType.TransferPicking.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                            EnableIssuance = AclHelper.hasApiAccess(_userService.GetUsername(),_userService.GetUserCompanyId(), ActionType.Issuance.ToString(), ControllerType.Issuance.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                            EnableMergeSplit = AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.MergeSplit.ToString(), ControllerType.MergeSplit.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                            EnableDisposal = AclHelper.hasApiAccess(_userService.GetUsername(),_userService.GetUserCompanyId(), ActionType.Disposal.ToString(), ControllerType.Disposal.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                            EnableStockTake = AclHelper.hasApiAccess(_userService.GetUsername(),_userService.GetUserCompanyId(), ActionType.Stocktake.ToString(), ControllerType.Stocktake.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                            EnableLoanReturn = AclHelper.hasApiAccess(_userService.GetUsername(),_userService.GetUserCompanyId(), ActionType.LoanReturn.ToString(), ControllerType.LoanReturn.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                            EnableMarkSold = AclHelper.hasApiAccess(_userService.GetUsername(),_userService.GetUserCompanyId(), ActionType.MarkAsSold.ToString(), ControllerType.MarkAsSold.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                            EnableCsrPcr = AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.CSR.ToString(), ControllerType.CSR.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                            EnableChargeOut = AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.ChargeOut.ToString(), ControllerType.LoanReturn.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                            EnableSuggestion = session.a_company.EnableFIFOPickingValidation,
                            EnableProofOfDelivery = session.a_company.EnableProofOfDelivery,
                            EnableReceivingPutaway = AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.ReceivingPutaway.ToString(), ControllerType.ReceivingPutaway.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                            EnableTransferPutaway = AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.TransferPutaway.ToString(), ControllerType.TransferPutaway.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                            EnableAdHocPairing = AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.ALevelPairing.ToString(),ControllerType.ALevelPairing.ToString(),HttpContext.Connection.RemoteIpAddress.ToString()),
                            EnableAdjustment = AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Adjustment.ToString(), ControllerType.Adjustment.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                            EnableMigration = AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Migration.ToString(), ControllerType.Migration.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                            EnableSpaceUtilization = session.a_company.EnableSpaceUtilization,
                            EnableUOMConversion = session.a_company.EnableUOMConversion,
                            IsRFID = session.a_company.EnableRFID,
                            Locations = AclHelper.GetWarehouseList(session.a_company.CompanyId, session.a_user.UserId, false)
                                                 .Select(x => new JsonLocation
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
                        // AuthHeader is attached only after the payload has been built.
                        resp.AuthHeader = authheader;
                        resp.Success = true;
                        // The message carries the service's user id; for example, id 42 gives
                        // "User id: 42".
                        resp.Message = $"User id: {_userService.GetUserId()}";

                        // Logged under the username from the request body, which is not what the
                        // lookup used.
                        Logger.Username = authorize.Username;
                        // The success entry uses the session row's CompanyId.
                        Logger.Log(session.CompanyId, "HHT Login", "Auto Login Successful [Username :" + authorize.Username + "]" );
                    }
                    else
                    {
                        // Reached when the service gives no username or that user has no session
                        // row.
                        resp.Success = false;
                        resp.Message = "Failed to login";

                        Logger.Username = authorize.Username;
                        // The log records the body username, because no session was found.
                        Logger.Log(0, "HHT Login", "Auto Login Failed [Username :" + authorize.Username + "]" );
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception text goes to the client with Success false.
                resp.Success = false;
                resp.Message = ex.Message;
            }

            // Single JSON exit, the same as the other actions.
            return new JsonResult(resp);
        }
    }
}
