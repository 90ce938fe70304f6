/*
 * Provides integration endpoints that create, list and update users. Each action builds a
 * LogHelper with the caller's context, checks API access through AclHelper, calls Core.Logics.User
 * and logs the message it gets back. Create handles a batch and returns one detail entry per user,
 * keyed by username. Update handles a single user from query values, and Read returns the core's
 * listing. The actions return the response objects directly for ASP.NET Core to serialize, and
 * failures, exceptions included, are reported in the body.
 */
using Cyrivel.Api.Middleware;
using Cyrivel.Core.Helpers;
using Cyrivel.Core.Logics;
using JsonDataClass;
using JsonDataClass.Standard;
using Microsoft.AspNetCore.Mvc;
using Swashbuckle.AspNetCore.Annotations;
using SwaggerTagAttribute = Cyrivel.Api.Middleware.SwaggerTagAttribute;
using System.Threading.Tasks;

namespace Cyrivel.Api.Controllers.V1.Integration
{
    /// <summary>
    /// Combined with the "User" routes on each action, the endpoints resolve to
    /// api/v1/Integration/User/User.
    /// </summary>
    [Route("api/v1/Integration/[controller]")]
    [ApiController]
    [SwaggerTag(1)]
    public class UserController : ControllerBase
    {
        /// <summary>
        /// Supplies the caller's username, user id, company and company id for access checks, core
        /// calls and logging.
        /// </summary>
        private readonly Services.IUserService _userService;
        public UserController(Services.IUserService userService)
        {
            _userService = userService;

        }

        [SwaggerOperation(Summary = "Create")]
        [Authorize]
        [Route("User")]
        [HttpPost]
        public async Task<JsonDetailedResponse> Create(JsonUser data)
        {
            // resp collects one entry per processed user. result is replaced before each Add, so
            // earlier entries keep their values.
            JsonDetailedResponse resp = new JsonDetailedResponse();
            var result = new DetailedResponseFormat();
            LogHelper Logger = new LogHelper
            {
                Controller = "User",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "Create"
            };
            try
            {
                // The value is discarded, but the call still runs. If loading the company throws,
                // the catch block turns that into an error entry.
                _ = _userService.GetUserCompany().EnableDebugMode;

                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Create.ToString(), ControllerType.TransferIssuanceController.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    // Null data and an empty Users list both produce a single "No data!" entry.
                    // data is not read before this check.
                    if (data != null && data.Users.Count > 0)
                    {
                        foreach (JsonDataClass.Standard.UserFormat record in data.Users)
                        {
                            // Users are created one at a time. A rejected user is recorded with
                            // Success false, and the loop goes on to the next one.
                            var resp1 = await Core.Logics.User.Create(record, _userService.GetUserId());
                            result = new DetailedResponseFormat();
                            // Entries are keyed by username. For example, sending two users where
                            // the first is rejected gives two entries in request order, the first
                            // with Success false.
                            result.Identifier = record.Username;
                            result.Success = resp1.Success;
                            result.Message = resp1.Message;
                            resp.responseDetail.Add(result);
                            Logger.Log(_userService.GetUserCompanyId(), "Create", resp1.Message);
                        }
                    }
                    else
                    {
                        result = new DetailedResponseFormat();
                        result.Success = false;
                        result.Message = "No data!";
                        resp.responseDetail.Add(result);
                        Logger.Log(_userService.GetUserCompanyId(), "Create", result.Message);
                    }
                }
                else
                {
                    result = new DetailedResponseFormat();
                    result.Success = false;
                    result.Message = "Unauthenticated access!";
                    resp.responseDetail.Add(result);
                    Logger.Log(_userService.GetUserCompanyId(), "Create", result.Message);
                }
            }
            catch (System.Exception ex)
            {
                // An exception partway through the batch keeps the entries already added and
                // appends this error entry after them.
                result = new DetailedResponseFormat();
                result.Success = false;
                result.Message = LogHelper.GetExceptionMessage(ex);
                resp.responseDetail.Add(result);
                Logger.Log(_userService.GetUserCompanyId(), "Create", result.Message);
            }

            return resp;
        }

        [SwaggerOperation(Summary = "Read")]
        [Authorize]
        [Route("User")]
        [HttpGet]
        public async Task<JsonUserListing> Read(string? username, string? warehousecode, string? entitycode, bool? isactive, int limit = 0, int offset = 0)
        {
            // Errors go on the listing's own Success and Message, because Read has no detail list.
            JsonUserListing resp = new JsonUserListing();
            LogHelper Logger = new LogHelper
            {
                Controller = "User",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "Read"
            };
            try
            {
                _ = _userService.GetUserCompany().EnableDebugMode;

                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Create.ToString(), ControllerType.TransferIssuanceController.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    // The core takes limit before offset, matching this method's parameter order.
                    // Both default to 0 when the query omits them.
                    resp = await Core.Logics.User.Read(username, warehousecode, entitycode, isactive, limit, offset);
                    Logger.Log(_userService.GetUserCompanyId(), "Read", resp.Message);
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "Unauthenticated access!";
                    Logger.Log(_userService.GetUserCompanyId(), "Read", resp.Message);
                }
            }
            catch (System.Exception ex)
            {
                resp.Success = false;
                resp.Message = LogHelper.GetExceptionMessage(ex);
                Logger.Log(_userService.GetUserCompanyId(), "Read", resp.Message);
            }
            return resp;
        }

        [SwaggerOperation(Summary = "Update")]
        [Authorize]
        [Route("User")]
        [HttpPut]
        public async Task<JsonDetailedResponse> Update(string? username, string? newfirstname, string? newlastname, string? newemail, string? newmobileno, string? newusergroup, string? newwarehouse, string? entityCode, UpdateType updatetype)
        {
            // Update handles one user per call, so resp ends up holding exactly one entry,
            // whichever branch runs.
            JsonDetailedResponse resp = new JsonDetailedResponse();
            var result = new DetailedResponseFormat();
            LogHelper Logger = new LogHelper
            {
                Controller = "User",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "Update"
            };

            try
            {
                _ = _userService.GetUserCompany().EnableDebugMode;

                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Create.ToString(), ControllerType.TransferIssuanceController.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    // The core receives every optional new* value and entityCode as given,
                    // including nulls, together with updatetype and the caller's user id.
                    var resp1 = await Core.Logics.User.Update(username, newfirstname, newlastname, newemail, newmobileno, newusergroup, newwarehouse, entityCode, updatetype, _userService.GetUserId());

                    result = new DetailedResponseFormat();
                    // The identifier is the username from the query string, so it is null when the
                    // caller omits it.
                    result.Identifier = username;
                    result.Success = resp1.Success;
                    result.Message = resp1.Message;
                    resp.responseDetail.Add(result);
                    Logger.Log(_userService.GetUserCompanyId(), "Update", resp1.Message);
                }
                else
                {
                    result = new DetailedResponseFormat();
                    result.Success = false;
                    result.Message = "Unauthenticated access!";
                    resp.responseDetail.Add(result);
                    Logger.Log(_userService.GetUserCompanyId(), "Update", result.Message);
                }
            }
            catch (System.Exception ex)
            {
                // A thrown exception replaces the normal entry with this one, because nothing was
                // added to resp before the throw.
                result = new DetailedResponseFormat();
                result.Success = false;
                result.Message = LogHelper.GetExceptionMessage(ex);
                resp.responseDetail.Add(result);
                Logger.Log(_userService.GetUserCompanyId(), "Update", result.Message);
            }
            // The object is returned directly, and ASP.NET Core serializes it with its default
            // JSON settings.
            return resp;
        }
    }
}
