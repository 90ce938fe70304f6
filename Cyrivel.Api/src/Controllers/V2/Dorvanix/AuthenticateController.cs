/*
 * Signs callers in against stored user records, keeps one session row per user and returns a JSON
 * envelope with a success flag and message. Each action opens its own Entity Framework context and
 * resolves the caller through the user service. It then updates the first a_user_session row found
 * for that user, or inserts one, and saves before it fills in the response. Login also asks the
 * JWT service for a token and derives per-feature permission flags and a warehouse list through
 * AclHelper. UpdateLogin rebuilds a shorter header from the stored session and the user service's
 * current identity, and every branch except the exception handlers writes an entry through
 * LogHelper.Log.
 */
using Cyrivel.Api.Services;
using Cyrivel.Core.Helpers;
using Cyrivel.Data.Model;
using JsonDataClass;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using System;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using Swashbuckle.AspNetCore.Annotations;
using Cyrivel.Api.Middleware;

namespace Cyrivel.Api.Controllers.V2.Dorvanix
{
    /// <summary>
    /// Routes sit under api/v2/dorvanix/authenticate. ApiLogin serves partner servers, Login serves
    /// handheld devices, and UpdateLogin refreshes an existing device session.
    /// </summary>
    [Route("api/v2/dorvanix/[controller]")]
    [ApiController]
    public class AuthenticateController : ControllerBase
    {
        private readonly IConfiguration _configuration;
        /// <summary>
        /// Only Login uses this. Its GenerateToken result supplies the token, its ValidTill expiry
        /// and the GeneratedDate that is stored on the session as the issue time.
        /// </summary>
        private readonly IJwtService _JwtUtility;
        /// <summary>
        /// Serves two roles. GetUser checks a username and password for ApiLogin and Login.
        /// GetUsername, GetUserCompanyId and GetUserId give UpdateLogin the identity of the current
        /// caller without any password.
        /// </summary>
        private readonly IUserService _userService;
        /// <summary>
        /// These header names are declared but this class never reads them.
        /// </summary>
        private const string TOKEN_HEADER = "Token";
        private const string VALID_HEADER = "Valid-Till";

        /// <summary>
        /// The three services arrive through dependency injection, but the database context does
        /// not. Each action creates and disposes its own CyrivelDataEntities, so no tracked entity
        /// carries over from one request to the next.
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
        /// ApiLogin records the session with fixed "Vendor Server" device values and returns no
        /// token or permission flags, only a success flag and a message.
        /// </summary>
        [AllowAnonymous]
        [Route("ApiLogin")]
        [ProducesResponseType(201)]
        [ProducesResponseType(400)]
        [HttpPost]
        public async Task<JsonResult> ApiLogin(JsonAuth authorize)
        {
            // Each method builds its response and always returns it with HTTP 200 through
            // JsonResult; success or failure is carried only in the Success and Message fields.
            var resp = new JsonApiLoginResponse();
            // Unlike the loggers in Login and UpdateLogin, this one is created with no controller,
            // client IP, username or action. ApiLogin log entries carry only what each branch
            // passes to Log, plus the username that the refusal branch sets.
            var Logger = new LogHelper();
            // The handler covers the credential check, the session write and the response, so any
            // exception from them becomes a failure message in the body.
            try
            {
                // The context is opened before the credentials are checked and is disposed at the
                // end of the block, so every query and save must finish inside it.
                using (CyrivelDataEntities db = new CyrivelDataEntities())
                {
                    // A null result means the username or password did not match. A non-null
                    // result can still refuse login, as reported through SuccessLogin and
                    // LoginMessage.
                    var user = _userService.GetUser(authorize.Username, authorize.Password);

                    if (user != null) //If username & password match
                    {
                        if (user.SuccessLogin) //and can login
                        {
                            // Only user groups 1, 2 and 3 may use this endpoint. Any other group
                            // gets a failure response even though its credentials were valid.
                            if (user.User.a_user_group.UserGroupId == 3 || user.User.a_user_group.UserGroupId == 1 || user.User.a_user_group.UserGroupId == 2)
                            {
                                // The company is reached through the user's entity and its entity
                                // group. Each of these navigation properties must be loaded and
                                // non-null, or the exception handler returns its message.
                                var company = user.User.a_entity.a_entity_group.a_company;
                                // Sessions are keyed by user alone, so every partner server
                                // sharing one account updates the same row.
                                var session = await db.a_user_session.FirstOrDefaultAsync(x => x.UserId == user.User.UserId);
                                {
                                    // An existing row is updated in place and a missing row is
                                    // inserted. Rows beyond the first, if any exist for the user,
                                    // are never touched here.
                                    if (session != null)
                                    {
                                        // LastSeen uses the server's local clock rather than UTC,
                                        // so anything compared against it has to use local time as
                                        // well.
                                        session.LastSeen = DateTime.Now;
                                        // Every device field gets the same fixed marker. A row
                                        // last filled by a handheld Login therefore loses its
                                        // device details once the same account calls ApiLogin.
                                        session.DeviceType = "Vendor Server";
                                        session.DeviceVer = "Vendor Server";
                                        session.DeviceName = "Vendor Server";
                                        session.DeviceManufacturer = "Vendor Server";
                                        session.DeviceModel = "Vendor Server";
                                        session.DeviceId = "Vendor Server";
                                        session.ClientVer = "Vendor Server";
                                        // RemoteIpAddress can be null on some transports. In that
                                        // case ToString throws and the request fails through the
                                        // catch block.
                                        session.IPAddress = this.HttpContext.Connection.RemoteIpAddress.ToString();
                                        // Marking the entity Modified makes Entity Framework write
                                        // every column on save, not just the ones changed above.
                                        db.Entry(session).State = System.Data.Entity.EntityState.Modified;
                                    }
                                    else
                                    {
                                        // The new row takes its company from the user's entity
                                        // chain and stores the literal text "JWT TOKEN", because
                                        // ApiLogin issues no token. LastSeen and TokenIssuedTime
                                        // are not assigned in this initializer, unlike the insert
                                        // in Login.
                                        a_user_session newSession = new a_user_session()
                                        {
                                            CompanyId = company.CompanyId,
                                            UserId = user.User.UserId,
                                            DeviceId = "Vendor Server",
                                            Token = "JWT TOKEN",
                                            IPAddress = this.HttpContext.Connection.RemoteIpAddress.ToString(),
                                            DeviceType = "Vendor Server",
                                            DeviceVer = "Vendor Server",
                                            DeviceName = "Vendor Server",
                                            DeviceManufacturer = "Vendor Server",
                                            DeviceModel = "Vendor Server",
                                            ClientVer = "Vendor Server"
                                        };
                                        // Add only queues the insert. Nothing reaches the database
                                        // until SaveChangesAsync below runs.
                                        db.a_user_session.Add(newSession);
                                    }
                                    // A single save covers both branches: the update of an
                                    // existing session or the insert of a new one.
                                    await db.SaveChangesAsync();
                                }

                                // Success is set only after the save completes. A failed write
                                // goes to the catch block, so the caller never sees a success flag
                                // for an unsaved session.
                                resp.Success = true;
                                resp.Message = "Successfully login";
                                // The success log carries the real company id, while every failure
                                // path logs company 0 because no company is resolved on those
                                // paths.
                                Logger.Log(company.CompanyId, "API Login", "User Login Successful [Username :" + authorize.Username + "]");

                            }
                            else //user has no sufficient access
                            {
                                // This branch writes nothing to the session table, so a user
                                // outside groups 1 to 3 leaves no session record even with valid
                                // credentials.
                                resp.Success = false;
                                resp.Message = "User has no access to APIs";
                                Logger.Log(0, "API Login", "User has no access to APIs [Username :" + authorize.Username + "]");
                            }

                        }
                        else //User cannot login
                        {
                            resp.Success = false;
                            // The user service supplies the refusal text, so clients see its
                            // reason unchanged.
                            resp.Message = user.LoginMessage;
                            // Only this branch of ApiLogin sets Logger.Username. The other
                            // branches carry the username only inside the message text.
                            Logger.Username = authorize.Username;
                            // Refusals are logged under "HHT Login" even from ApiLogin, so log
                            // searches by category should include both labels.
                            Logger.Log(0, "HHT Login", "User Login Failed [Username :" + authorize.Username + "; Message : " + user.LoginMessage + " ]");
                        }//end can login

                    }
                    else //Username or pawssword not match
                    {
                        // Reached when GetUser returns null. This text differs from the "Incorrect
                        // username or password" that Login returns for the same case, so clients
                        // should not match on exact wording across endpoints.
                        resp.Success = false;
                        resp.Message = "Failed to login";
                        Logger.Log(0, "API Login", "User login failed [Username :" + authorize.Username + "]");
                    }//end username & password
                }
            }
            catch (Exception e)
            {
                // The exception text goes to the client unchanged and no log entry is written. A
                // database error or a missing navigation property shows up only in this response.
                resp.Success = false;
                resp.Message = e.Message;
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Login is the full sign-in for handheld devices. It checks the credentials, issues a
        /// token and records the device on the user's session row. It then returns a header with
        /// the token, app update details, per-feature permission flags and the user's warehouses.
        /// Unlike ApiLogin it applies no user-group filter, so any user that the service accepts
        /// can sign in here.
        /// </summary>
        [AllowAnonymous]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("Login")]
        [ProducesResponseType(201)]
        [ProducesResponseType(400)]
        [HttpPost]
        public async Task<JsonResult> Login(JsonAuth authorize)
        {
            // Besides the flag and message, this response type carries AuthHeader, which is
            // assigned only on the success path.
            var resp = new JsonAuthResponse();
            // The logger is set up before the try block, so a missing remote address throws here,
            // outside the handler, and is not turned into a JSON response.
            var Logger = new LogHelper()
            {
                Controller = "Authenticate",
                ClientIP = this.HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = authorize.Username,
                Action = "Login"
            };
            // The try block begins after the logger. From here on, any failure, such as a missing
            // company chain or a database error, returns Success false with the exception text.
            try
            {
                // The AclHelper calls below are not given this context. Only the session query and
                // save go through it.
                using (CyrivelDataEntities db = new CyrivelDataEntities())
                {
                    // This is the same credential check as in ApiLogin. The User, SuccessLogin and
                    // LoginMessage of the result drive the three branches below.
                    var user = _userService.GetUser(authorize.Username, authorize.Password);

                    if (user != null) //If username & password match
                    {
                        // The token is generated before the session write, so a token is created
                        // even when the save later fails. The caller never receives that token,
                        // because the header that carries it is built only after the save.
                        if (user.SuccessLogin) //and can login
                        {
                            //Generate Token
                            var token = _JwtUtility.GenerateToken(user.User);

                            // The company is resolved before the session query because the insert
                            // needs its id. The response also needs its code, name, app versions
                            // and feature settings.
                            var company = user.User.a_entity.a_entity_group.a_company;
                            // Only the first session row for the user is read, so one user keeps a
                            // single session record that each login overwrites. A second device
                            // logging in as the same user replaces the first device's details.
                            var session = await db.a_user_session.FirstOrDefaultAsync(x => x.UserId == user.User.UserId);

                            if (session != null)
                            {
                                // On an update, LastSeen comes from the local clock while
                                // TokenIssuedTime below comes from the token, so the two values
                                // can differ slightly.
                                session.LastSeen = DateTime.Now;
                                session.DeviceType = authorize.DeviceType;
                                // A null DeviceVer is stored as "UNKNOWN", while the other device
                                // fields are stored as sent, nulls included.
                                session.DeviceVer = (authorize.DeviceVer == null) ? "UNKNOWN" : authorize.DeviceVer;
                                session.DeviceName = authorize.DeviceName;
                                session.DeviceManufacturer = authorize.DeviceManufacturer;
                                session.DeviceModel = authorize.DeviceModel;
                                session.DeviceId = authorize.DeviceId;
                                session.ClientVer = authorize.ClientVer;
                                // The address is read again from the connection. The logger setup
                                // above already called ToString on it outside the try block, so
                                // this line runs only when an address is present.
                                session.IPAddress = this.HttpContext.Connection.RemoteIpAddress.ToString();
                                // TokenIssuedTime is taken from the token object rather than the
                                // clock, so the stored time matches the token handed back in the
                                // response.
                                session.TokenIssuedTime = token.GeneratedDate;
                                db.Entry(session).State = System.Data.Entity.EntityState.Modified;

                            }
                            else
                            {
                                // On insert, LastSeen and TokenIssuedTime both take the token's
                                // GeneratedDate. A fresh row therefore shows identical values for
                                // the two until its next update.
                                var newSession = new a_user_session()
                                {
                                    CompanyId = company.CompanyId,
                                    UserId = user.User.UserId,
                                    DeviceId = authorize.DeviceId,
                                    Token = "JWT TOKEN",
                                    IPAddress = this.HttpContext.Connection.RemoteIpAddress.ToString(),
                                    LastSeen = token.GeneratedDate,
                                    TokenIssuedTime = token.GeneratedDate,
                                    DeviceType = authorize.DeviceType,
                                    DeviceVer = (authorize.DeviceVer == null) ? "UNKNOWN" : authorize.DeviceVer,
                                    DeviceName = authorize.DeviceName,
                                    DeviceManufacturer = authorize.DeviceManufacturer,
                                    DeviceModel = authorize.DeviceModel,
                                    ClientVer = authorize.ClientVer
                                };
                                db.a_user_session.Add(newSession);
                            }
                            // The save comes before the header is built. If building the header
                            // throws, for example because the user has no warehouse record, the
                            // session change is already stored while the response reports the
                            // exception message.
                            await db.SaveChangesAsync();

                            //Create Auth Header
                            var authHeader = new JsonAuth()
                            {
                                DeviceId = authorize.DeviceId,
                                DeviceModel = authorize.DeviceModel,
                                DeviceManufacturer = authorize.DeviceManufacturer,
                                DeviceName = authorize.DeviceName,
                                DeviceType = authorize.DeviceType,
                                DeviceVer = authorize.DeviceVer,
                                ClientVer = authorize.ClientVer,
                                ApkVersion = (user.User.a_warehouse.ApkVersion != null) ? user.User.a_warehouse.ApkVersion : company.ApkVersion,
                                Apk2Version = company.Apk2Version,
                                ApkLink = (user.User.a_warehouse.ApkVersion != null) ? AclHelper.UpdateApkUrl + user.User.a_warehouse.ApkVersion + ".apk" : AclHelper.UpdateApkUrl,
                                ApkLink2 = AclHelper.UpdateApkUrl2,
                                ApkUpdate = AclHelper.UpdateApkOnline,
                                UserId = user.User.UserId,
                                Username = authorize.Username,
                                Token = token.Token,
                                ValidTill = token.ValidTill,
                                CompanyCode = company.Code,
                                EnableReceiving = AclHelper.hasApiAccess(authorize.Username, company.CompanyId, ActionType.Receive.ToString(), ControllerType.Receiving.ToString(), this.HttpContext.Connection.RemoteIpAddress.ToString()),
                                EnablePutaway = AclHelper.hasApiAccess(authorize.Username, company.CompanyId, ActionType.Putaway.ToString(), ControllerType.Putaway.ToString(), this.HttpContext.Connection.RemoteIpAddress.ToString()),
                                EnablePicking = AclHelper.hasApiAccess(authorize.Username, company.CompanyId, ActionType.Picking.ToString(), ControllerType.Picking.ToString(), this.HttpContext.Connection.RemoteIpAddress.ToString()),
                                EnableGenerate = AclHelper.hasApiAccess(authorize.Username, company.CompanyId, ActionType.Generate.ToString(), ControllerType.Generate.ToString(), this.HttpContext.Connection.RemoteIpAddress.ToString()),
                                EnablePairing = AclHelper.hasApiAccess(authorize.Username, company.CompanyId, ActionType.ProductAssortmentPairing.ToString(), ControllerType.ProductAssortmentPairing.ToString(), this.HttpContext.Connection.RemoteIpAddress.ToString()),
                                EnableFreePairing = AclHelper.hasApiAccess(authorize.Username, company.CompanyId, ActionType.FreePairing.ToString(), ControllerType.FreePairing.ToString(), this.HttpContext.Connection.RemoteIpAddress.ToString()),
                                EnablePacking = AclHelper.hasApiAccess(authorize.Username, company.CompanyId, ActionType.Packing.ToString(), ControllerType.Packing.ToString(), this.HttpContext.Connection.RemoteIpAddress.ToString()),
                                EnablePallet = AclHelper.hasApiAccess(authorize.Username, company.CompanyId, ActionType.Pallet.ToString(), ControllerType.Pallet.ToString(), this.HttpContext.Connection.RemoteIpAddress.ToString()),
                                EnableTransfer = AclHelper.hasApiAccess(authorize.Username, company.CompanyId, ActionType.Transfer.ToString(), ControllerType.Transfer.ToString(), this.HttpContext.Connection.RemoteIpAddress.ToString()),
                                EnableTransferPicking = AclHelper.hasApiAccess(authorize.Username, company.CompanyId, ActionType.TransferPicking.ToString(), ControllerType.TransferPicking.ToString(), this.HttpContext.Connection.RemoteIpAddress.ToString()),
                                EnableIssuance = AclHelper.hasApiAccess(authorize.Username, company.CompanyId, ActionType.Issuance.ToString(), ControllerType.Issuance.ToString(), this.HttpContext.Connection.RemoteIpAddress.ToString()),
                                EnableMergeSplit = AclHelper.hasApiAccess(authorize.Username, company.CompanyId, ActionType.MergeSplit.ToString(), ControllerType.MergeSplit.ToString(), this.HttpContext.Connection.RemoteIpAddress.ToString()),
                                EnableDisposal = AclHelper.hasApiAccess(authorize.Username, company.CompanyId, ActionType.Disposal.ToString(), ControllerType.Disposal.ToString(), this.HttpContext.Connection.RemoteIpAddress.ToString()),
                                EnableStockTake = AclHelper.hasApiAccess(authorize.Username, company.CompanyId, ActionType.StockTake.ToString(), ControllerType.StockTake.ToString(), this.HttpContext.Connection.RemoteIpAddress.ToString()),
                                EnableLoanReturn = AclHelper.hasApiAccess(authorize.Username, company.CompanyId, ActionType.LoanReturn.ToString(), ControllerType.LoanReturn.ToString(), this.HttpContext.Connection.RemoteIpAddress.ToString()),
                                EnableMarkSold = AclHelper.hasApiAccess(authorize.Username, company.CompanyId, ActionType.MarkSold.ToString(), ControllerType.MarkSold.ToString(), this.HttpContext.Connection.RemoteIpAddress.ToString()),
                                EnableSuggestion = company.EnableFIFOPickingValidation,
                                EnableProofOfDelivery = company.EnableProofOfDelivery,
                                EnableCsrPcr = AclHelper.hasApiAccess(authorize.Username, company.CompanyId, ActionType.CSRPCR.ToString(), ControllerType.CSRPCR.ToString(), this.HttpContext.Connection.RemoteIpAddress.ToString()),
                                EnableChargeOut = AclHelper.hasApiAccess(authorize.Username, company.CompanyId, ActionType.ChargeOut.ToString(), ControllerType.LoanReturn.ToString(), this.HttpContext.Connection.RemoteIpAddress.ToString()),
                                EnableReceivingPutaway = AclHelper.hasApiAccess(authorize.Username, company.CompanyId, ActionType.ReceivingPutaway.ToString(), ControllerType.ReceivingPutaway.ToString(), this.HttpContext.Connection.RemoteIpAddress.ToString()),
                                EnableTransferPutaway = AclHelper.hasApiAccess(authorize.Username, company.CompanyId, ActionType.TransferPutaway.ToString(), ControllerType.TransferPutaway.ToString(), this.HttpContext.Connection.RemoteIpAddress.ToString()),
                                EnableAdHocPairing = AclHelper.hasApiAccess(authorize.Username, company.CompanyId, ActionType.AdHocPairing.ToString(), ControllerType.AdHocPairing.ToString(), this.HttpContext.Connection.RemoteIpAddress.ToString()),
                                EnableAdjustment = AclHelper.hasApiAccess(authorize.Username, company.CompanyId, ActionType.Adjustment.ToString(), ControllerType.Adjustment.ToString(), this.HttpContext.Connection.RemoteIpAddress.ToString()),
                                EnableMigration = AclHelper.hasApiAccess(authorize.Username, company.CompanyId, ActionType.Migration.ToString(), ControllerType.Migration.ToString(), this.HttpContext.Connection.RemoteIpAddress.ToString()),
                                EnableCrossWarehouseMigration = AclHelper.hasApiAccess(authorize.Username, company.CompanyId, ActionType.CrossWarehouseMigration.ToString(), ControllerType.CrossWarehouseMigration.ToString(), this.HttpContext.Connection.RemoteIpAddress.ToString()),
                                EnableContainerMigration = AclHelper.hasApiAccess(authorize.Username, company.CompanyId, ActionType.ContainerMigration.ToString(), ControllerType.ContainerMigration.ToString(), this.HttpContext.Connection.RemoteIpAddress.ToString()),
                                EnableRegister = AclHelper.hasApiAccess(authorize.Username, company.CompanyId, ActionType.Register.ToString(), ControllerType.Register.ToString(), this.HttpContext.Connection.RemoteIpAddress.ToString()),
                                EnableAmendment = AclHelper.hasApiAccess(user.User.Username, company.CompanyId, ActionType.Amendment.ToString(), ControllerType.Amendment.ToString(), this.HttpContext.Connection.RemoteIpAddress.ToString()),
                                EnableContainerAmendment = AclHelper.hasApiAccess(user.User.Username, company.CompanyId, ActionType.ContainerAmendment.ToString(),ControllerType.ContainerAmendment.ToString(), this.HttpContext.Connection.RemoteIpAddress.ToString()),
                                EnableTagConversion = AclHelper.hasApiAccess(user.User.Username, company.CompanyId, ActionType.TagConversion.ToString(),ControllerType.TagConversion.ToString(), this.HttpContext.Connection.RemoteIpAddress.ToString()),
                                EnableECOMSalesReturn = AclHelper.hasApiAccess(authorize.Username, company.CompanyId, ActionType.ECOMSalesReturn.ToString(),ControllerType.ECOMSalesReturn.ToString(), this.HttpContext.Connection.RemoteIpAddress.ToString()),
                                EnableSTOIssuance = AclHelper.hasApiAccess(authorize.Username, company.CompanyId, ActionType.STOIssuance.ToString(),ControllerType.STOIssuance.ToString(), this.HttpContext.Connection.RemoteIpAddress.ToString()),
                                EnableECOMIssuance = AclHelper.hasApiAccess(authorize.Username, company.CompanyId, ActionType.ECOMIssuance.ToString(),ControllerType.ECOMIssuance.ToString(), this.HttpContext.Connection.RemoteIpAddress.ToString()),
                                EnableWHRPOIssuance = AclHelper.hasApiAccess(authorize.Username, company.CompanyId, ActionType.WHRPOIssuance.ToString(),ControllerType.WHRPOIssuance.ToString(), this.HttpContext.Connection.RemoteIpAddress.ToString()),
                                EnableRDOIssuance = AclHelper.hasApiAccess(authorize.Username, company.CompanyId, ActionType.RDOIssuance.ToString(),ControllerType.RDOIssuance.ToString(), this.HttpContext.Connection.RemoteIpAddress.ToString()),
                                EnableGIIssuance = AclHelper.hasApiAccess(authorize.Username, company.CompanyId, ActionType.GIIssuance.ToString(),ControllerType.GIIssuance.ToString(), this.HttpContext.Connection.RemoteIpAddress.ToString()),
                                EnableOutletRPOIssuance = AclHelper.hasApiAccess(authorize.Username, company.CompanyId, ActionType.OutletRPOIssuance.ToString(),ControllerType.OutletRPOIssuance.ToString(), this.HttpContext.Connection.RemoteIpAddress.ToString()),
                                EnableSTOAmend = AclHelper.hasApiAccess(authorize.Username, company.CompanyId, ActionType.STOAmend.ToString(),ControllerType.STOAmend.ToString(), this.HttpContext.Connection.RemoteIpAddress.ToString()),
                                EnableECOMAmend = AclHelper.hasApiAccess(authorize.Username, company.CompanyId, ActionType.ECOMAmend.ToString(),ControllerType.ECOMAmend.ToString(), this.HttpContext.Connection.RemoteIpAddress.ToString()),
                                EnableWHRPOAmend = AclHelper.hasApiAccess(authorize.Username, company.CompanyId, ActionType.WHRPOAmend.ToString(),ControllerType.WHRPOAmend.ToString(), this.HttpContext.Connection.RemoteIpAddress.ToString()),
                                EnableRDOAmend = AclHelper.hasApiAccess(authorize.Username, company.CompanyId, ActionType.RDOAmend.ToString(),ControllerType.RDOAmend.ToString(), this.HttpContext.Connection.RemoteIpAddress.ToString()),
                                EnableGIAmend = AclHelper.hasApiAccess(authorize.Username, company.CompanyId, ActionType.GIAmend.ToString(),ControllerType.GIAmend.ToString(), this.HttpContext.Connection.RemoteIpAddress.ToString()),
                                EnableOutletRPOAmend = AclHelper.hasApiAccess(authorize.Username, company.CompanyId, ActionType.OutletRPOAmend.ToString(),ControllerType.OutletRPOAmend.ToString(), this.HttpContext.Connection.RemoteIpAddress.ToString()),
                                EnableReceivingAmend = AclHelper.hasApiAccess(authorize.Username, company.CompanyId, ActionType.ReceivingAmend.ToString(),ControllerType.ReceivingAmend.ToString(), this.HttpContext.Connection.RemoteIpAddress.ToString()),
                                EnableSpaceUtilization = company.EnableSpaceUtilization,
                                EnableUOMConversion = company.EnableUOMConversion,
                                IsRFID = company.EnableRFID,
                                //Locations in JSON
                                Locations = (from x in AclHelper.GetWarehouseList(company.CompanyId, user.User.UserId, true)
                                             select new JsonLocation()
                                             {
                                                 // Each warehouse from GetWarehouseList becomes a
                                                 // JsonLocation. IsOutlet is false only when
                                                 // LocationTypeId is exactly "09"; any other value,
                                                 // null included, gives true. BrandIds keeps only
                                                 // mappings whose IsActive equals true.
                                                 // StandardHelper decides IsVirtual from the
                                                 // warehouse code alone.
                                                 Code = x.Code,
                                                 WarehouseId = x.WarehouseId,
                                                 EntityId = x.EntityId,
                                                 Entity = x.a_entity.Code,
                                                 LocationTypeId = x.LocationTypeId,
                                                 Description = x.Description,
                                                 IsOutlet = (x.LocationTypeId == "09" ? false : true),
                                                 BrandIds = x.a_warehouse_brand_map.Where(a => a.IsActive == true).Select(b => b.ItemBrandId).ToList(),
                                                 IsVirtual = StandardHelper.CheckVirtualWh(x.Code)
                                             }).ToList(),
                                CompanyId = company.CompanyId,
                                CompanyName = company.Name
                            };

                            // ApkVersion in the header comes from the user's warehouse when that
                            // value is set, and from the company otherwise. ApkLink follows the
                            // same choice: a warehouse version of "2.1" gives UpdateApkUrl
                            // followed by "2.1.apk", and no warehouse version gives the bare
                            // UpdateApkUrl. EnableSuggestion, EnableProofOfDelivery,
                            // EnableSpaceUtilization, EnableUOMConversion and IsRFID are copied
                            // straight from company settings.
                            resp.AuthHeader = authHeader;
                            // Every other Enable flag calls AclHelper.hasApiAccess with a
                            // username, the company id, an action name, a controller name and the
                            // client IP, so each login makes one permission check per flag.
                            // Amendment, ContainerAmendment and TagConversion pass the stored
                            // user.User.Username. All other checks pass the username as typed in
                            // the request.
                            resp.Success = true;
                            resp.Message = "Successfully login";
                            // After a successful login the stored username replaces the typed one
                            // in the log context.
                            Logger.Username = user.User.Username;
                            // The message text still quotes the typed username, even though
                            // Logger.Username now holds the stored one.
                            Logger.Log(company.CompanyId, "HHT Login", "User Login Successful [Username :" + authorize.Username + "]");
                        }
                        else //User cannot login
                        {
                            // No session write happens on this path, and no token is generated.
                            resp.Success = false;
                            resp.Message = user.LoginMessage;
                            // This assigns the same value the logger was created with, so the log
                            // context is unchanged on this path.
                            Logger.Username = authorize.Username;
                            Logger.Log(0, "HHT Login", "User Login Failed [Username :" + authorize.Username + "; Message : " + user.LoginMessage + " ]");
                        }//end can login

                    }
                    else //Username or pawssword not match
                    {
                        resp.Success = false;
                        // The message is deliberately generic and does not say whether the
                        // username or the password was wrong.
                        resp.Message = "Incorrect username or password";
                        Logger.Username = authorize.Username;
                        Logger.Log(0, "HHT Login", "User Login Failed [Username :" + authorize.Username + "]");
                    }//end username & password
                }
            }
            catch (Exception e)
            {
                // As in ApiLogin, the exception text becomes the message. AuthHeader is assigned
                // only after the header is fully built, so a failure while building it leaves
                // AuthHeader unassigned.
                resp.Success = false;
                resp.Message = e.Message;
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// UpdateLogin is hidden from the API explorer. It relies on the caller already being
        /// identified by the user service and does not check a password.
        /// </summary>
        [AllowAnonymous]
        [Route("UpdateLogin")]
        [ApiExplorerSettings(IgnoreApi = true)]
        [HttpPut]
        public async Task<JsonResult> UpdateLogin(JsonAuth authorize)
        {
            // This uses the same response type as Login, but the header built below carries fewer
            // fields.
            var resp = new JsonAuthResponse();
            // Action is recorded as "UpdateLogin", so entries from this route can be told apart
            // from Login ones even though both use the "HHT Login" category.
            var Logger = new LogHelper()
            {
                Controller = "Authenticate",
                ClientIP = this.HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = authorize.Username,
                Action = "UpdateLogin"
            };

            try
            {
                // Besides the session lookup and save, the navigation reads below, such as
                // session.a_company and session.a_user, happen while this context is still open.
                using (CyrivelDataEntities db = new CyrivelDataEntities())
                {
                    // The username comes from the user service, not from the request body. The
                    // Username in the body is used only for logging and for the response message.
                    var username = _userService.GetUsername();
                    // An empty or missing username skips the database lookup and falls through to
                    // the failure branch below.
                    var session = string.IsNullOrEmpty(username)
                        ? null
                        : await db.a_user_session.FirstOrDefaultAsync(x => x.a_user.Username == username);

                    // Without an existing session, auto login fails even if the caller is
                    // identified, so the device has to use Login first.
                    if (session != null)
                    {
                        // Device fields are refreshed here, but DeviceId, IPAddress and
                        // TokenIssuedTime keep the values written at the last full login.
                        session.LastSeen = DateTime.Now;
                        // The device fields come from the request body as in Login and are stored
                        // as sent.
                        session.DeviceType = authorize.DeviceType;
                        // Only null is replaced with "UNKNOWN". An empty DeviceVer is stored as an
                        // empty string.
                        session.DeviceVer = (authorize.DeviceVer == null) ? "UNKNOWN" : authorize.DeviceVer;
                        session.DeviceName = authorize.DeviceName;
                        session.DeviceManufacturer = authorize.DeviceManufacturer;
                        session.DeviceModel = authorize.DeviceModel;
                        session.ClientVer = authorize.ClientVer;
                        db.Entry(session).State = System.Data.Entity.EntityState.Modified;
                        // The session is saved before the response is built, so a failure while
                        // building permissions still leaves LastSeen updated.
                        await db.SaveChangesAsync();

                        // This header is much shorter than Login's. It has no token, user id,
                        // username, device echo, company name or Apk2Version, and its permission
                        // flags cover only part of Login's list, so flags such as EnableRegister
                        // or EnableAmendment are not set here. Each flag calls GetUsername and
                        // GetUserCompanyId afresh, so the permission checks use the user service's
                        // company, while CompanyCode and the company settings come from the
                        // session's company.
                        var authHeader = new JsonAuth()
                        {
                            CompanyCode = session.a_company.Code,
                            EnableReceiving = AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Receive.ToString(), ControllerType.Receiving.ToString(), this.HttpContext.Connection.RemoteIpAddress.ToString()),
                            EnablePutaway = AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Putaway.ToString(), ControllerType.Putaway.ToString(), this.HttpContext.Connection.RemoteIpAddress.ToString()),
                            EnablePicking = AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Picking.ToString(), ControllerType.Picking.ToString(), this.HttpContext.Connection.RemoteIpAddress.ToString()),
                            EnablePairing = AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.ProductAssortmentPairing.ToString(), ControllerType.ProductAssortmentPairing.ToString(), this.HttpContext.Connection.RemoteIpAddress.ToString()),
                            EnableGenerate = AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Generate.ToString(), ControllerType.Generate.ToString(), this.HttpContext.Connection.RemoteIpAddress.ToString()),
                            EnablePacking = AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Packing.ToString(), ControllerType.Packing.ToString(), this.HttpContext.Connection.RemoteIpAddress.ToString()),
                            EnablePallet = AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Pallet.ToString(), ControllerType.Pallet.ToString(), this.HttpContext.Connection.RemoteIpAddress.ToString()),
                            EnableTransfer = AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Transfer.ToString(), ControllerType.Transfer.ToString(), this.HttpContext.Connection.RemoteIpAddress.ToString()),
                            EnableTransferPicking = AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.TransferPicking.ToString(), ControllerType.TransferPicking.ToString(), this.HttpContext.Connection.RemoteIpAddress.ToString()),
                            EnableIssuance = AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Issuance.ToString(), ControllerType.Issuance.ToString(), this.HttpContext.Connection.RemoteIpAddress.ToString()),
                            EnableMergeSplit = AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.MergeSplit.ToString(), ControllerType.MergeSplit.ToString(), this.HttpContext.Connection.RemoteIpAddress.ToString()),
                            EnableDisposal = AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Disposal.ToString(), ControllerType.Disposal.ToString(), this.HttpContext.Connection.RemoteIpAddress.ToString()),
                            EnableStockTake = AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.StockTake.ToString(), ControllerType.StockTake.ToString(), this.HttpContext.Connection.RemoteIpAddress.ToString()),
                            EnableLoanReturn = AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.LoanReturn.ToString(), ControllerType.LoanReturn.ToString(), this.HttpContext.Connection.RemoteIpAddress.ToString()),
                            EnableMarkSold = AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.MarkSold.ToString(), ControllerType.MarkSold.ToString(), this.HttpContext.Connection.RemoteIpAddress.ToString()),
                            EnableCsrPcr = AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.CSRPCR.ToString(), ControllerType.CSRPCR.ToString(), this.HttpContext.Connection.RemoteIpAddress.ToString()),
                            EnableChargeOut = AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.ChargeOut.ToString(), ControllerType.LoanReturn.ToString(), this.HttpContext.Connection.RemoteIpAddress.ToString()),
                            EnableSuggestion = session.a_company.EnableFIFOPickingValidation,
                            EnableProofOfDelivery = session.a_company.EnableProofOfDelivery,
                            EnableReceivingPutaway = AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.ReceivingPutaway.ToString(), ControllerType.ReceivingPutaway.ToString(), this.HttpContext.Connection.RemoteIpAddress.ToString()),
                            EnableTransferPutaway = AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.TransferPutaway.ToString(), ControllerType.TransferPutaway.ToString(), this.HttpContext.Connection.RemoteIpAddress.ToString()),
                            EnableAdHocPairing = AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.AdHocPairing.ToString(), ControllerType.AdHocPairing.ToString(), this.HttpContext.Connection.RemoteIpAddress.ToString()),
                            EnableAdjustment = AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Adjustment.ToString(), ControllerType.Adjustment.ToString(), this.HttpContext.Connection.RemoteIpAddress.ToString()),
                            EnableMigration = AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Migration.ToString(), ControllerType.Migration.ToString(), this.HttpContext.Connection.RemoteIpAddress.ToString()),
                            EnableSpaceUtilization = session.a_company.EnableSpaceUtilization,
                            EnableUOMConversion = session.a_company.EnableUOMConversion,
                            IsRFID = session.a_company.EnableRFID,
                            //Locations in JSON
                            Locations = (from x in AclHelper.GetWarehouseList(session.a_company.CompanyId, session.a_user.UserId, false)
                                         select new JsonLocation()
                                         {
                                             // Locations differ from Login's. They have no
                                             // EntityId, IsOutlet or IsVirtual, they add IsVSFA
                                             // copied from IsTrackInventory, and BrandIds takes
                                             // every brand mapping without the IsActive filter.
                                             // The warehouse list is requested with false as its
                                             // last argument, where Login passes true. ApkLink
                                             // below is always the bare UpdateApkUrl, with no
                                             // per-warehouse file name.
                                             Code = x.Code,
                                             WarehouseId = x.WarehouseId,
                                             Entity = x.a_entity.Code,
                                             IsVSFA = x.IsTrackInventory,
                                             LocationTypeId = x.LocationTypeId,
                                             Description = x.Description,
                                             BrandIds = x.a_warehouse_brand_map.Select(a => a.ItemBrandId).ToList()
                                         }).ToList(),
                            CompanyId = session.a_company.CompanyId,
                            ApkVersion = session.a_company.ApkVersion,
                            ApkLink = AclHelper.UpdateApkUrl,
                            ApkUpdate = AclHelper.UpdateApkOnline
                        };

                        resp.AuthHeader = authHeader;
                        // Success is set only once the header object exists, that is, after every
                        // permission check and the warehouse query have returned.
                        resp.Success = true;
                        // The message returns the user id instead of a fixed text, and clients
                        // receive it whenever auto login succeeds.
                        resp.Message = $"User id: {_userService.GetUserId()}";
                        // As in the refusal branches, Logger.Username is taken from the request
                        // body. If the body names someone other than the identity the user service
                        // reports, the log names that other user.
                        Logger.Username = authorize.Username;
                        // This logs the session's stored CompanyId, which may differ from the
                        // company used for the permission checks above.
                        Logger.Log(session.CompanyId, "HHT Login", "Auto Login Successful [Username :" + authorize.Username + "]");
                    }
                    else
                    {
                        // Reached when the user service reports no username, or when no session
                        // row matches that username. Nothing is written on this path.
                        resp.Success = false;
                        resp.Message = "Failed to login";
                        Logger.Username = authorize.Username;
                        // This is logged under company 0 like the other failure paths, because no
                        // session was found and so no company is known.
                        Logger.Log(0, "HHT Login", "Auto Login Failed [Username :" + authorize.Username + "]");
                    }//End if session not null
                }
            }
            catch (Exception e)
            {
                // As in the other actions, the exception text becomes the message and no log entry
                // is written. A missing company or user navigation on the session shows up only in
                // this response.
                resp.Success = false;
                resp.Message = e.Message;
            }

            return new JsonResult(resp);
        }
    }
}
