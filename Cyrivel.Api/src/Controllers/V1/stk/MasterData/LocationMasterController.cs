/*
 * Serves an API-key-protected GET that builds location master data for the caller's company
 * through XilnexApi.CreateLocationMaster. The company id, user id, username and the company's
 * debug flag are passed to that call. So is a LogHelper tagged with this controller, the action
 * and the client IP. The integration's JsonResponse is returned as-is on success. On any exception
 * the client gets a failed response with a generic message, and the details are logged against the
 * company.
 */
using Cyrivel.Api.Middleware;
using Cyrivel.Api.Services;
using Cyrivel.Core.Helpers;
using Cyrivel.Core.V1.Logics.Integration.STK;
using JsonDataClass;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using MongoDB.Driver;
using System;
using System.Threading.Tasks;
using Swashbuckle.AspNetCore.Annotations;

namespace Cyrivel.Api.Controllers.V1.stk.MasterData
{
    [Route("api/v1/stk/MasterData/[controller]")]
    [ApiController]
    public class LocationMasterController : Controller
    {
        private readonly IUserService _userService;
        public LocationMasterController(IUserService userService)
        {
            _userService = userService;
        }

        [Route("GetAllLocationMaster")]
        [ApiKeyAuthorize]
        [HttpGet]
        public async Task<JsonResult> GetAllLocationMaster()
        {
            int compId = _userService.GetUserCompanyId();
            int userId = _userService.GetUserId();
            string username = _userService.GetUsername();
            string clientId = this.HttpContext.Connection.RemoteIpAddress.ToString();
            // The debug flag comes from the user's company, not from the request, so every caller
            // in one company gets the same behaviour.
            bool IsdebugMode = _userService.GetUserCompany().EnableDebugMode;
            // Created up front so the catch block has an object to mark as failed when the
            // integration call throws before assigning resp.
            var resp = new JsonDataClass.stk.JsonResponse();
            var Logger = new LogHelper
            {
                Controller = "LocationMasterController",
                ClientIP = this.HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = username,
                Action = "GetAllLocationMaster"
            };
            try
            {
                resp = await XilnexApi.CreateLocationMaster(userId, username, compId, IsdebugMode,Logger);
            }
            catch (Exception ex)
            {
                resp.Success = false;
                resp.Message = "Update error!";
                // Only the log holds the exception text; the client sees only the generic message
                // above.
                Logger.Log(compId, "UpdateError", LogHelper.GetExceptionMessage(ex));
            }
            return new JsonResult(resp);
        }

    }

}
