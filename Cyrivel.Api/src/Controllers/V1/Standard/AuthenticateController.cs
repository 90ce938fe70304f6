/*
 * Checks user credentials through IUserService, issues a JWT through IJwtService and keeps one
 * a_user_session row per user up to date, opening a new CyrivelDataEntities context inside each
 * action. ApiLogin and GetToken serve server callers: they stamp the session's device columns with
 * a fixed "Vendor Server" label and return the token in response headers, and GetToken also puts
 * it in the body. Login serves handheld clients: it stores the device details from the request and
 * answers with a JsonAuth payload that carries the token, company settings, per-feature access
 * flags and permitted warehouses. UpdateLogin refreshes that session and payload for a caller who
 * is already identified, without checking a password or issuing a token. In every branch it
 * handles, an action reports the outcome through the Success and Message fields of a JsonResult
 * rather than through an HTTP error status.
 */
using Cyrivel.Api.Middleware;
using Cyrivel.Api.Models;
using Cyrivel.Api.Services;
using Cyrivel.Core.Helpers;
using Cyrivel.Data.Model;
using JsonDataClass;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.IdentityModel.Tokens;
using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using Swashbuckle.AspNetCore.Annotations;
using System.Data.Entity;

namespace Cyrivel.Api.Controllers.V1.Standard
{
    /// <summary>
    /// The [controller] token takes the class name without its Controller suffix, so the actions
    /// resolve to api/v1/Authenticate/ApiLogin, GetToken, Login and UpdateLogin. Under
    /// [ApiController], complex parameters such as JsonAuth bind from the request body, and an
    /// invalid model state is answered with a 400 before the action runs.
    /// </summary>
    [Route("api/v1/[controller]")]
    [ApiController]
    [Middleware.SwaggerTag(0, null, null, false)]
    public class AuthenticateController : ControllerBase
    {
        private readonly IConfiguration _configuration;
        /// <summary>
        /// Supplies the token object whose Token, GeneratedDate and ValidTill values the login
        /// actions read.
        /// </summary>
        private readonly IJwtService _JwtUtility;
        /// <summary>
        /// In the login actions it validates the submitted username and password. In UpdateLogin it
        /// identifies the caller and that caller's company instead.
        /// </summary>
        private readonly IUserService _userService;

        /// <summary>
        /// ApiLogin and GetToken write the token and its expiry under these exact header names, so
        /// clients that read the headers depend on these strings staying unchanged.
        /// </summary>
        private const string TOKEN_HEADER = "Token";
        private const string VALID_HEADER = "Valid-Till";

        /// <summary>
        /// All three dependencies come from dependency injection. Each action still opens its own
        /// CyrivelDataEntities context, so session writes do not share a context with the
        /// services.
        /// </summary>
        public AuthenticateController(IConfiguration configuration, IUserService userService, IJwtService JwtUtility)
        {
            _configuration = configuration;
            _userService = userService;
            _JwtUtility = JwtUtility;
        }

        /// <summary>
        /// Server-to-server login that takes a JsonAuth body. On success it upserts the user's
        /// session row and returns the JWT only in the Token and Valid-Till headers, because the
        /// response body carries just Success and Message.
        /// </summary>
        [AllowAnonymous]
        [Route("ApiLogin")]
        [ProducesResponseType(201)]
        [ProducesResponseType(400)]
        [HttpPost]
        public async Task<JsonResult> ApiLogin(JsonAuth authorize)
        {
            // Every branch below sets Success and Message, so the defaults of this object never
            // reach the client.
            JsonApiLoginResponse resp = new JsonApiLoginResponse();
            // Unlike the logger in Login, this one is created without controller, client IP or
            // action details. Only the rejected-credentials branch sets its Username.
            LogHelper Logger = new LogHelper();
            // The context exists only for this request, so the session changes reach the database
            // solely through the SaveChangesAsync call further down, before the using block
            // disposes the context.
            using (CyrivelDataEntities db = new CyrivelDataEntities())
            {
                // Three outcomes are handled: a null result, a result whose SuccessLogin is false
                // (its LoginMessage is passed back to the caller), and a successful login.
                var user = _userService.GetUser(authorize.Username, authorize.Password);
                if (user != null)
                {
                    if (user.SuccessLogin)
                    {
                        // The token is generated before the session write so that its
                        // GeneratedDate can be stored as TokenIssuedTime. This keeps the session
                        // row and the issued token stamped with the same issue time.
                        var token = _JwtUtility.GenerateToken(user.User);
                        // The company is reached through the user's entity and entity group. Its
                        // CompanyId keys a new session row and tags the success log entry.
                        var company = user.User.a_entity.a_entity_group.a_company;

                        // Only the first row that matches the user is read. A repeat login
                        // therefore updates that row instead of adding another one, and the user
                        // keeps a single session record no matter how often they log in.
                        var session = await db.a_user_session.FirstOrDefaultAsync(x => x.UserId == user.User.UserId);
                        if (session != null)
                        {
                            // An updated row takes the server's local DateTime.Now as LastSeen,
                            // while a newly inserted row takes token.GeneratedDate for the same
                            // column.
                            session.LastSeen = DateTime.Now;
                            // Every device column is overwritten with the fixed label, so a row
                            // last written by Login from a handheld loses its device details. The
                            // Token column is left untouched on this path, so it keeps whatever
                            // value the last writer stored.
                            session.DeviceType = "Vendor Server";
                            session.DeviceVer = "Vendor Server";
                            session.DeviceName = "Vendor Server";
                            session.DeviceManufacturer = "Vendor Server";
                            session.DeviceModel = "Vendor Server";
                            session.DeviceId = "Vendor Server";
                            session.ClientVer = "Vendor Server";
                            session.IPAddress = HttpContext.Connection.RemoteIpAddress.ToString();
                            session.TokenIssuedTime = token.GeneratedDate;
                            // Setting the state to Modified flags every property of the tracked
                            // row as changed, so SaveChangesAsync writes the whole row and not
                            // only the columns assigned above.
                            db.Entry(session).State = System.Data.Entity.EntityState.Modified;
                        }
                        else
                        {
                            // The Token column gets the literal text "JWT TOKEN" rather than the
                            // issued JWT. LastSeen and TokenIssuedTime both take the token's
                            // GeneratedDate.
                            var userSession = new a_user_session()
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
                            // Add only stages the insert. Nothing is written until the save below.
                            db.a_user_session.Add(userSession);
                        }

                        // A single save commits either the insert or the update. The headers are
                        // added only after it returns, so if the save throws, no token is handed
                        // to the caller.
                        await db.SaveChangesAsync();

                        // Headers.Add throws if a header with the same name is already present on
                        // the response, so each of these two headers is written exactly once per
                        // request.
                        HttpContext.Response.Headers.Add(TOKEN_HEADER, token.Token);
                        // The expiry is sent as the text that ValidTill.ToString produces, and
                        // clients have to parse that format.
                        HttpContext.Response.Headers.Add(VALID_HEADER, token.ValidTill.ToString());

                        resp.Success = true;
                        resp.Message = "Successfully login";
                        // A successful login is logged under the "API Login" category with the
                        // real company id.
                        Logger.Log(company.CompanyId, "API Login", "User Login Successful [Username :" + authorize.Username + "]");
                    }
                    else
                    {
                        // The rejection text comes from the user service unchanged, so whatever
                        // LoginMessage holds is what the caller sees.
                        resp.Success = false;
                        resp.Message = user.LoginMessage;
                        Logger.Username = authorize.Username;
                        // This branch logs under "HHT Login" with company id 0, while the other
                        // two branches of this action use "API Login". Log searches for this
                        // endpoint need to include both categories.
                        Logger.Log(0, "HHT Login", "User Login Failed [Username :" + authorize.Username + "; Message : " + user.LoginMessage + " ]");
                    }
                }
                else
                {
                    // A null user gets a fixed generic message. The log records only the username,
                    // with company id 0 because no company is known at this point.
                    resp.Success = false;
                    resp.Message = "Failed to login";
                    Logger.Log(0, "API Login", "User login failed [Username :" + authorize.Username + "]");
                }
            }

            // The JsonResult is built without setting a status code, so success and failure alike
            // go out with the framework's default status.
            return new JsonResult(resp);
        }

        /// <summary>
        /// Follows the same steps as ApiLogin but reads username and password from form fields, and
        /// returns the JWT in the response body as well as in the headers. Because the session
        /// logic is written out twice, a change to it has to be made in both actions.
        /// </summary>
        [AllowAnonymous]
        [Route("GetToken")]
        [ProducesResponseType(201)]
        [ProducesResponseType(400)]
        [HttpPost]
        public async Task<JsonResult> GetToken([FromForm] string username, [FromForm] string password)
        {
            // This response type adds a Token property, filled only on success.
            JsonApiLoginResponseWithToken resp = new JsonApiLoginResponseWithToken();
            LogHelper Logger = new LogHelper();
            using (CyrivelDataEntities db = new CyrivelDataEntities())
            {
                // Same three-way outcome as in ApiLogin: null, rejected with a LoginMessage, or
                // successful.
                var user = _userService.GetUser(username , password);
                if (user != null)
                {
                    if (user.SuccessLogin)
                    {
                        var token = _JwtUtility.GenerateToken(user.User);
                        var company = user.User.a_entity.a_entity_group.a_company;

                        // As in ApiLogin, the first session row of the user is reused, so repeated
                        // token requests keep one row per user.
                        var session = await db.a_user_session.FirstOrDefaultAsync(x => x.UserId == user.User.UserId);
                        if (session != null)
                        {
                            // The device columns get the same fixed label as in ApiLogin, so a
                            // handheld's stored details are replaced here too, and the Token
                            // column keeps its previous value.
                            session.LastSeen = DateTime.Now;
                            session.DeviceType = "Vendor Server";
                            session.DeviceVer = "Vendor Server";
                            session.DeviceName = "Vendor Server";
                            session.DeviceManufacturer = "Vendor Server";
                            session.DeviceModel = "Vendor Server";
                            session.DeviceId = "Vendor Server";
                            session.ClientVer = "Vendor Server";
                            session.IPAddress = HttpContext.Connection.RemoteIpAddress.ToString();
                            session.TokenIssuedTime = token.GeneratedDate;
                            // Marking the row Modified makes the save write every column of the
                            // row.
                            db.Entry(session).State = System.Data.Entity.EntityState.Modified;
                        }
                        else
                        {
                            // A new row stores the "JWT TOKEN" placeholder rather than the issued
                            // token, and stamps LastSeen and TokenIssuedTime with the token's
                            // GeneratedDate.
                            var userSession = new a_user_session()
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
                            db.a_user_session.Add(userSession);
                        }

                        // The token is exposed only after this save succeeds.
                        await db.SaveChangesAsync();

                        HttpContext.Response.Headers.Add(TOKEN_HEADER, token.Token);
                        HttpContext.Response.Headers.Add(VALID_HEADER, token.ValidTill.ToString());

                        resp.Success = true;
                        // The same JWT goes into both the Token header and this body field, so a
                        // client can read either one.
                        resp.Token = token.Token;
                        resp.Message = "Successfully login";
                        Logger.Log(company.CompanyId, "API Login", "User Login Successful [Username :" + username + "]");
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = user.LoginMessage;
                        Logger.Username = username;
                        // As in ApiLogin, a rejected login is logged under "HHT Login" with
                        // company id 0, while the other branches use "API Login".
                        Logger.Log(0, "HHT Login", "User Login Failed [Username :" + username + "; Message : " + user.LoginMessage + " ]");
                    }
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "Failed to login";
                    // A null user is logged with company id 0 and only the username.
                    Logger.Log(0, "API Login", "User login failed [Username :" + username + "]");
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Handheld login. IgnoreApi keeps this action out of the generated API description. On
        /// success it records the device sent in the body and returns a JsonAuth payload that the
        /// client can use to decide which features to enable.
        /// </summary>
        [AllowAnonymous]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("Login")]
        [ApiExplorerSettings(IgnoreApi = true)]
        [HttpPost]
        public async Task<JsonResult> Login(JsonAuth authorize)
        {
            JsonAuthResponse resp = new JsonAuthResponse();
            // The logger is pre-filled with controller, client IP, username and action, so every
            // entry this action writes carries that context.
            LogHelper Logger = new LogHelper()
            {
                Controller = "Authenticate",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = authorize.Username,
                Action = "Login"
            };
            using (CyrivelDataEntities db = new CyrivelDataEntities())
            {
                // Uses the same credential check and three-way outcome as the server login
                // actions.
                var user = _userService.GetUser(authorize.Username, authorize.Password);
                if (user != null)
                {
                    if (user.SuccessLogin)
                    {
                        var token = _JwtUtility.GenerateToken(user.User);
                        var company = user.User.a_entity.a_entity_group.a_company;
                        // The first session row of the user is reused, so a handheld login
                        // replaces whatever an earlier login, server or device, stored in that
                        // row.
                        var session = await db.a_user_session.FirstOrDefaultAsync(x => x.UserId == user.User.UserId);

                        if (session != null)
                        {
                            session.LastSeen = DateTime.Now;
                            // Each device column falls back to "UNKNOWN" when the request omits
                            // it, so this action never writes null into those columns. For
                            // example, a body without DeviceModel stores "UNKNOWN" as the model.
                            session.DeviceType = authorize.DeviceType ?? "UNKNOWN";
                            session.DeviceVer = authorize.DeviceVer ?? "UNKNOWN";
                            session.DeviceName = authorize.DeviceName ?? "UNKNOWN";
                            session.DeviceManufacturer = authorize.DeviceManufacturer ?? "UNKNOWN";
                            session.DeviceModel = authorize.DeviceModel ?? "UNKNOWN";
                            session.DeviceId = authorize.DeviceId ?? "UNKNOWN";
                            session.ClientVer = authorize.ClientVer ?? "UNKNOWN";
                            session.IPAddress = HttpContext.Connection.RemoteIpAddress.ToString();
                            session.TokenIssuedTime = token.GeneratedDate;
                            // Here the Token column holds the FirebaseToken from the request. The
                            // column's meaning therefore depends on the last writer: a Firebase
                            // token from this action, or the "JWT TOKEN" placeholder in rows first
                            // created by ApiLogin or GetToken.
                            session.Token = authorize.FirebaseToken ?? "UNKNOWN";
                            db.Entry(session).State = System.Data.Entity.EntityState.Modified;
                        }
                        else
                        {
                            // A new row takes the request's device fields and FirebaseToken, each
                            // defaulting to "UNKNOWN", and stamps LastSeen and TokenIssuedTime
                            // with the token's GeneratedDate.
                            var userSession = new a_user_session()
                            {
                                CompanyId = company.CompanyId,
                                UserId = user.User.UserId,
                                DeviceId = authorize.DeviceId ?? "UNKNOWN",
                                Token = authorize.FirebaseToken ?? "UNKNOWN",
                                IPAddress = HttpContext.Connection.RemoteIpAddress.ToString(),
                                LastSeen = token.GeneratedDate,
                                TokenIssuedTime = token.GeneratedDate,
                                DeviceType = authorize.DeviceType ?? "UNKNOWN",
                                DeviceVer = authorize.DeviceVer ?? "UNKNOWN",
                                DeviceName = authorize.DeviceName ?? "UNKNOWN",
                                DeviceManufacturer = authorize.DeviceManufacturer ?? "UNKNOWN",
                                DeviceModel = authorize.DeviceModel ?? "UNKNOWN",
                                ClientVer = authorize.ClientVer ?? "UNKNOWN"
                            };
                            db.a_user_session.Add(userSession);
                        }

                        // The session is saved before the payload is built, so the access lookups
                        // and warehouse list below run only once the row is stored.
                        await db.SaveChangesAsync();

                        // The request type JsonAuth is reused as the response payload. Device
                        // fields are echoed raw, so an omitted one comes back null even though the
                        // session stored "UNKNOWN". Each Enable flag asks AclHelper.hasApiAccess
                        // about one action-type and controller-type pair for this username,
                        // company and client IP. For example, EnableReceiving checks POST on
                        // Receiving, and EnableLoanReturn and EnableChargeOut both check the Loan
                        // controller with different actions.
                        var authHeader = new JsonAuth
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
                            EnableReceiving = AclHelper.hasApiAccess(authorize.Username, company.CompanyId, ActionType.POST.ToString(), ControllerType.Receiving.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                            EnablePutaway = AclHelper.hasApiAccess(authorize.Username, company.CompanyId, ActionType.PUSH.ToString(), ControllerType.Putaway.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                            EnablePicking = AclHelper.hasApiAccess(authorize.Username, company.CompanyId, ActionType.PULL.ToString(), ControllerType.Picking.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                            EnableGenerate = AclHelper.hasApiAccess(authorize.Username, company.CompanyId, ActionType.LICENSE.ToString(), ControllerType.License.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                            EnablePairing = AclHelper.hasApiAccess(authorize.Username, company.CompanyId, ActionType.RECEIVE.ToString(), ControllerType.ReceivePairing.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                            EnablePacking = AclHelper.hasApiAccess(authorize.Username, company.CompanyId, ActionType.REPACK.ToString(), ControllerType.Repack.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                            EnablePallet = AclHelper.hasApiAccess(authorize.Username, company.CompanyId, ActionType.PICK.ToString(), ControllerType.PickingPairing.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                            EnableTransfer = AclHelper.hasApiAccess(authorize.Username, company.CompanyId, ActionType.TRANSFER.ToString(), ControllerType.InventoryTransfer.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                            EnableTransferPicking = AclHelper.hasApiAccess(authorize.Username, company.CompanyId, ActionType.TRANSFERPICKING.ToString(), ControllerType.TransferPicking.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                            EnableIssuance = AclHelper.hasApiAccess(authorize.Username, company.CompanyId, ActionType.ISSUE.ToString(), ControllerType.Issue.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                            EnableMergeSplit = AclHelper.hasApiAccess(authorize.Username, company.CompanyId, ActionType.MERGE.ToString(), ControllerType.Merge.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                            EnableDisposal = AclHelper.hasApiAccess(authorize.Username, company.CompanyId, ActionType.DISPOSE.ToString(), ControllerType.Disposal.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                            EnableStockTake = AclHelper.hasApiAccess(authorize.Username, company.CompanyId, ActionType.STOCKTAKE.ToString(), ControllerType.OldStockTake.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                            EnableLoanReturn = AclHelper.hasApiAccess(authorize.Username, company.CompanyId, ActionType.ReceiveBack.ToString(), ControllerType.Loan.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                            EnableMarkSold = AclHelper.hasApiAccess(authorize.Username, company.CompanyId, ActionType.PreSold.ToString(), ControllerType.Sold.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),

                            EnableSuggestion = company.EnableFIFOPickingValidation,
                            EnableProofOfDelivery = company.EnableProofOfDelivery,
                            EnableCsrPcr = AclHelper.hasApiAccess(authorize.Username, company.CompanyId, ActionType.CSRPCR.ToString(), ControllerType.CsrPcr.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                            EnableChargeOut = AclHelper.hasApiAccess(authorize.Username, company.CompanyId, ActionType.CHARGEOUT.ToString(), ControllerType.Loan.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),

                            EnableReceivingPutaway = AclHelper.hasApiAccess(authorize.Username, company.CompanyId, ActionType.RCVPUT.ToString(), ControllerType.ReceivingPutaway.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                            EnableTransferPutaway = AclHelper.hasApiAccess(authorize.Username, company.CompanyId, ActionType.TIPUT.ToString(), ControllerType.InventoryTransferPutaway.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                            EnableAdHocPairing = AclHelper.hasApiAccess(authorize.Username, company.CompanyId, ActionType.ADHOCPAIRING.ToString(), ControllerType.AdHocPairing.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                            EnableAdjustment = AclHelper.hasApiAccess(authorize.Username, company.CompanyId, ActionType.ADJUST.ToString(), ControllerType.Adjustment.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                            EnableMovementStockTake = AclHelper.hasApiAccess(authorize.Username, company.CompanyId, ActionType.STQUERY.ToString(), ControllerType.MovementStockTake.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                            EnableBinStockTake = AclHelper.hasApiAccess(authorize.Username, company.CompanyId, ActionType.STBIN.ToString(), ControllerType.BinStockTake.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                            EnableFullStockTake = AclHelper.hasApiAccess(authorize.Username, company.CompanyId, ActionType.STFULL.ToString(), ControllerType.FullStockTake.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                            EnableSKUStockTake = AclHelper.hasApiAccess(authorize.Username, company.CompanyId, ActionType.STSKU.ToString(), ControllerType.SkuStockTake.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                            EnableMerge = AclHelper.hasApiAccess(authorize.Username, company.CompanyId, ActionType.STGMERGE.ToString(), ControllerType.StandardMerge.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                            EnableSplit = AclHelper.hasApiAccess(authorize.Username, company.CompanyId, ActionType.STGSPLIT.ToString(), ControllerType.StandardSplit.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                            EnableSplitPairing = AclHelper.hasApiAccess(authorize.Username, company.CompanyId, ActionType.STGSPLTPR.ToString(), ControllerType.SplitPairing.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                            EnableSold = AclHelper.hasApiAccess(authorize.Username, company.CompanyId, ActionType.SOLD.ToString(), ControllerType.StandardSold.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                            EnableSalesReturn = AclHelper.hasApiAccess(authorize.Username, company.CompanyId, ActionType.RTC.ToString(), ControllerType.ReturnToCustomer.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                            EnableSkuSearch = AclHelper.hasApiAccess(authorize.Username, company.CompanyId, ActionType.SKUSEARCH.ToString(), ControllerType.SkuSearch.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                            EnableGS1Pairing = AclHelper.hasApiAccess(authorize.Username, company.CompanyId, ActionType.GS1PAIR.ToString(), ControllerType.GS1Pairing.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                            EnableVendorReturn = AclHelper.hasApiAccess(authorize.Username, company.CompanyId, ActionType.VENDORRTN.ToString(), ControllerType.VendorReturn.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                            EnableLocalSync = AclHelper.hasApiAccess(authorize.Username, company.CompanyId, ActionType.SYNC.ToString(), ControllerType.Sync.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                            EnableReturnReceiving = AclHelper.hasApiAccess(authorize.Username, company.CompanyId, ActionType.RTRCV.ToString(), ControllerType.ReturnReceiving.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                            EnableSpaceUtilization = company.EnableSpaceUtilization,
                            EnableUOMConversion = company.EnableUOMConversion,
                            EnableExcessPicking = StandardHelper.GetSystemParameter<bool>(company.CompanyId, SystemParameter.SYSTEM_PICKING_EXCESS),
                            EnableCartonPairing = StandardHelper.GetSystemParameter<bool>(company.CompanyId, SystemParameter.ENABLE_CARTON_PAIRING),
                            EnablePosReceiving = AclHelper.hasApiAccess(authorize.Username, company.CompanyId, ActionType.POSRCV.ToString(), ControllerType.POSReceiving.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                            EnableTransferPairing = AclHelper.hasApiAccess(authorize.Username, company.CompanyId, ActionType.TRPAIR.ToString(), ControllerType.TransferPairing.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                            EnableRfidQuery = AclHelper.hasApiAccess(authorize.Username, company.CompanyId, ActionType.RFIDQUERY.ToString(), ControllerType.RfidQuery.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                            IsRFID = company.EnableRFID,
                            IsBinSuggestionPutaway = StandardHelper.GetSystemParameter<bool>(company.CompanyId, SystemParameter.BIN_SUGGESTION_PUTAWAY),
                            IsLannedor = StandardHelper.GetSystemParameter<bool>(company.CompanyId, SystemParameter.ENABLE_LANNEDOR_VALIDATION),
                            Locations = AclHelper.GetWarehouseList(company.CompanyId, user.User.UserId)
                                .Select(x => new JsonLocation
                                {
                                    Code = x.Code,
                                    WarehouseId = x.WarehouseId,
                                    Entity = x.a_entity.Code,
                                }).ToList(),
                            CompanyId = company.CompanyId,
                            CompanyName = company.Name,
                        };

                        // Besides the access flags, the payload carries company columns
                        // (EnableSuggestion from EnableFIFOPickingValidation, proof of delivery,
                        // space utilization, UOM conversion, RFID) and four per-company system
                        // parameters read as bool. Locations turns each warehouse returned for
                        // this company and user into its code, id and entity code.
                        resp.AuthHeader = authHeader;
                        resp.Success = true;
                        resp.Message = "Successfully login";
                        Logger.Username = authorize.Username;
                        // A successful handheld login is logged under "HHT Login" with the real
                        // company id.
                        Logger.Log(company.CompanyId, "HHT Login", "User Login Successful [Username :" + authorize.Username + "]");
                    }
                    else
                    {
                        resp.Success = false;
                        // The service's LoginMessage is returned as is for a rejected login.
                        resp.Message = user.LoginMessage;
                        Logger.Username = authorize.Username;
                        // A rejected login is logged with company id 0, and the service's message
                        // is appended to the log text.
                        Logger.Log(0, "HHT Login", "User Login Failed [Username :" + authorize.Username + "; Message : "+user.LoginMessage+" ]");
                    }
                }
                else
                {
                    resp.Success = false;
                    // A null user gets the fixed "Failed to login" message and a log entry with
                    // company id 0.
                    resp.Message = "Failed to login";
                    Logger.Username = authorize.Username;
                    Logger.Log(0, "HHT Login", "User Login Failed [Username :" + authorize.Username + "]");
                }
            }

            // All three outcomes return through this single JsonResult.
            return new JsonResult(resp);
        }

        /// <summary>
        /// Refreshes the session and feature payload for an already identified caller. It takes no
        /// password and issues no new token, so the caller keeps the token it already has.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API for auto login")]
        [Route("UpdateLogin")]
        [ApiExplorerSettings(IgnoreApi = true)]
        [HttpPut]
        public async Task<JsonResult> UpdateLogin(JsonAuth authorize)
        {
            JsonAuthResponse resp = new JsonAuthResponse();
            // The logger, and the log text further down, use the Username sent in the body. The
            // session lookup and the access checks use the username that _userService reports, so
            // the two can differ.
            LogHelper Logger = new LogHelper()
            {
                Controller = "Authenticate",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = authorize.Username,
                Action = "UpdateLogin"
            };
            using (CyrivelDataEntities db = new CyrivelDataEntities())
            {
                _ = _userService.GetUserCompany().EnableDebugMode;
                // This username comes from the user service, not from the request body, and drives
                // the session lookup below.
                var username = _userService.GetUsername();
                // The session is found by joining to its user and matching on username. A caller
                // with no session row falls into the failure branch.
                var session = await db.a_user_session.FirstOrDefaultAsync(x => x.a_user.Username == username);

                if (session != null)
                {
                    // Unlike Login, only DeviceVer and Token fall back to "UNKNOWN" here.
                    // DeviceType, DeviceName, DeviceManufacturer, DeviceModel and ClientVer take
                    // the request values even when null. DeviceId, IPAddress and TokenIssuedTime
                    // are left as they were.
                    session.LastSeen = DateTime.Now;
                    session.DeviceType = authorize.DeviceType;
                    session.DeviceVer = authorize.DeviceVer ?? "UNKNOWN";
                    session.DeviceName = authorize.DeviceName;
                    session.DeviceManufacturer = authorize.DeviceManufacturer;
                    session.DeviceModel = authorize.DeviceModel;
                    session.Token = authorize.FirebaseToken ?? "UNKNOWN";
                    session.ClientVer = authorize.ClientVer;
                    db.Entry(session).State = System.Data.Entity.EntityState.Modified;
                    // The refreshed row is saved before the payload is built.
                    await db.SaveChangesAsync();

                    // Company settings and Locations are read from the session's company, while
                    // the access checks take the company id from _userService. Fields that Login
                    // fills but this initializer does not keep their default values here: Token,
                    // ValidTill, Username, CompanyName, the echoed device fields and the four
                    // system-parameter flags.
                    var authHeader = new JsonAuth
                    {
                        CompanyCode = session.a_company.Code,
                        EnableReceiving = AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.POST.ToString(), ControllerType.Receiving.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                        EnablePutaway = AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.PUSH.ToString(), ControllerType.Putaway.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                        EnablePicking = AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.PULL.ToString(), ControllerType.Picking.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                        EnablePairing = AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.RECEIVE.ToString(), ControllerType.ReceivePairing.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                        EnableGenerate = AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.LICENSE.ToString(), ControllerType.License.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                        EnablePacking = AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.REPACK.ToString(), ControllerType.Repack.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                        EnablePallet = AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.PICK.ToString(), ControllerType.PickingPairing.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                        EnableTransfer = AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.TRANSFER.ToString(), ControllerType.InventoryTransfer.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                        EnableTransferPicking = AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.TRANSFERPICKING.ToString(), ControllerType.TransferPicking.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                        EnableIssuance = AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.ISSUE.ToString(), ControllerType.Issue.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                        EnableMergeSplit = AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.MERGE.ToString(), ControllerType.Merge.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                        EnableDisposal = AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.DISPOSE.ToString(), ControllerType.Disposal.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                        EnableStockTake = AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.STOCKTAKE.ToString(), ControllerType.OldStockTake.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                        EnableLoanReturn = AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.ReceiveBack.ToString(), ControllerType.Loan.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                        EnableMarkSold = AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.PreSold.ToString(), ControllerType.Sold.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),

                        EnableCsrPcr = AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.CSRPCR.ToString(), ControllerType.CsrPcr.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                        EnableChargeOut = AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.CHARGEOUT.ToString(), ControllerType.Loan.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),

                        EnableSuggestion = session.a_company.EnableFIFOPickingValidation,
                        EnableProofOfDelivery = session.a_company.EnableProofOfDelivery,
                        EnableReceivingPutaway = AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.RCVPUT.ToString(), ControllerType.ReceivingPutaway.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                        EnableTransferPutaway = AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.TIPUT.ToString(), ControllerType.InventoryTransferPutaway.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                        EnableAdHocPairing = AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.ADHOCPAIRING.ToString(), ControllerType.AdHocPairing.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                        EnableAdjustment = AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.ADJUST.ToString(), ControllerType.Adjustment.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                        EnableMovementStockTake = AclHelper.hasApiAccess(username, _userService.GetUserCompanyId(), ActionType.STQUERY.ToString(), ControllerType.MovementStockTake.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                        EnableBinStockTake = AclHelper.hasApiAccess(username, _userService.GetUserCompanyId(), ActionType.STBIN.ToString(), ControllerType.BinStockTake.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                        EnableFullStockTake = AclHelper.hasApiAccess(username, _userService.GetUserCompanyId(), ActionType.STFULL.ToString(), ControllerType.FullStockTake.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                        EnableSKUStockTake = AclHelper.hasApiAccess(username, _userService.GetUserCompanyId(), ActionType.STSKU.ToString(), ControllerType.SkuStockTake.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                        EnableMerge = AclHelper.hasApiAccess(username, _userService.GetUserCompanyId(), ActionType.STGMERGE.ToString(), ControllerType.StandardMerge.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                        EnableSplit = AclHelper.hasApiAccess(username, _userService.GetUserCompanyId(), ActionType.STGSPLIT.ToString(), ControllerType.StandardSplit.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                        EnableSplitPairing = AclHelper.hasApiAccess(username, _userService.GetUserCompanyId(), ActionType.STGSPLTPR.ToString(), ControllerType.SplitPairing.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                        EnableSold = AclHelper.hasApiAccess(username, _userService.GetUserCompanyId(), ActionType.SOLD.ToString(), ControllerType.StandardSold.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                        EnableSalesReturn = AclHelper.hasApiAccess(username, _userService.GetUserCompanyId(), ActionType.RTC.ToString(), ControllerType.ReturnToCustomer.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                        EnableSkuSearch = AclHelper.hasApiAccess(username, _userService.GetUserCompanyId(), ActionType.SKUSEARCH.ToString(), ControllerType.SkuSearch.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                        EnableGS1Pairing = AclHelper.hasApiAccess(username, _userService.GetUserCompanyId(), ActionType.GS1PAIR.ToString(), ControllerType.GS1Pairing.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                        EnableVendorReturn = AclHelper.hasApiAccess(username, _userService.GetUserCompanyId(), ActionType.VENDORRTN.ToString(), ControllerType.VendorReturn.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                        EnableLocalSync = AclHelper.hasApiAccess(username, _userService.GetUserCompanyId(), ActionType.SYNC.ToString(), ControllerType.Sync.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                        EnableReturnReceiving = AclHelper.hasApiAccess(username, _userService.GetUserCompanyId(), ActionType.RTRCV.ToString(), ControllerType.ReturnReceiving.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                        EnableSpaceUtilization = session.a_company.EnableSpaceUtilization,
                        EnableUOMConversion = session.a_company.EnableUOMConversion,
                        EnablePosReceiving = AclHelper.hasApiAccess(username, _userService.GetUserCompanyId(), ActionType.POSRCV.ToString(), ControllerType.POSReceiving.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                        EnableTransferPairing = AclHelper.hasApiAccess(username, _userService.GetUserCompanyId(), ActionType.TRPAIR.ToString(), ControllerType.TransferPairing.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                        EnableRfidQuery = AclHelper.hasApiAccess(username, _userService.GetUserCompanyId(), ActionType.RFIDQUERY.ToString(), ControllerType.RfidQuery.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()),
                        IsRFID = session.a_company.EnableRFID,
                        Locations = AclHelper.GetWarehouseList(session.a_company.CompanyId, session.a_user.UserId)
                            .Select(x => new JsonLocation
                            {
                                Code = x.Code,
                                WarehouseId = x.WarehouseId,
                                Entity = x.a_entity.Code,
                            }).ToList(),
                        CompanyId = session.a_company.CompanyId,
                        ApkVersion = session.a_company.ApkVersion,
                        ApkLink = AclHelper.UpdateApkUrl,
                        ApkUpdate = AclHelper.UpdateApkOnline
                    };

                    resp.AuthHeader = authHeader;
                    resp.Success = true;
                    // The success message carries the user id text from the user service instead
                    // of "Successfully login".
                    resp.Message = $"User id: {_userService.GetUserId()}";
                    Logger.Username = authorize.Username;
                    // The log entry is tagged with the company id stored on the session row.
                    Logger.Log(session.CompanyId, "HHT Login", "Auto Login Successful [Username :" + authorize.Username + "]");
                }
                else
                {
                    // With no session row for the user, the call fails. A user therefore needs an
                    // earlier successful login that created the row before this action can
                    // succeed.
                    resp.Success = false;
                    resp.Message = "Failed to login";
                    Logger.Username = authorize.Username;
                    Logger.Log(0, "HHT Login", "Auto Login Failed [Username :" + authorize.Username + "]");
                }
            }

            // Both outcomes return through this single JsonResult.
            return new JsonResult(resp);
        }
    }
}
