/*
 * Serves GET api/v1/Ocean/Outbound/AdjustmentType/GetAdjustmentType, which fetches adjustment
 * types through SmartApi for the caller's company and returns them as JSON. The caller's identity
 * and the company's EnableDebugMode flag come from IUserService. Any exception thrown by the
 * SmartApi call is caught, logged and turned into a failed JsonResponse instead of propagating.
 */
using Microsoft.AspNetCore.SignalR.Protocol;
using System;
using System.Threading.Tasks;
using Cyrivel.Api.Services;
using Cyrivel.Api.Middleware;
using Cyrivel.Api.Models;
using Cyrivel.Core.V1.Logics.Integration.OCEAN;
using Microsoft.AspNetCore.Mvc;
using Cyrivel.Core.Helpers;

namespace Cyrivel.Api.Controllers.V1.Ocean.Outbound
{
    [Route("api/v1/Ocean/Outbound/[controller]")]
    [ApiController]
    public class AdjustmentTypeController : Controller
    {
        private readonly IUserService _userService;
        public AdjustmentTypeController(IUserService userService)
        {
            _userService = userService;
        }

        [Route("GetAdjustmentType")]
        [ApiKeyAuthorize]
        [HttpGet]
        public async Task<JsonResult> GetAdjustmentType()
        {
            int userCompanyId = _userService.GetUserCompanyId();
            int userId = _userService.GetUserId();
            string username = _userService.GetUsername();
            string userIP = HttpContext.Connection.RemoteIpAddress.ToString();
            // Debug mode is a company-level setting, read on each request and forwarded to
            // SmartApi.
            bool IsDebugMode = _userService.GetUserCompany().EnableDebugMode;

            JsonDataClass.Ocean.JsonResponse resp = new JsonDataClass.Ocean.JsonResponse();
            var Logger = new LogHelper
            {
                Controller = "WarehouseController",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = username,
                Action = "GetAdjustmentType"
            };

            try
            {
                // Only this call is inside the try, so failures in the identity lookups above
                // still propagate as unhandled exceptions.
                resp = await SmartApi.GetSmartEditedAdjustmentType(userId, username, userCompanyId, IsDebugMode, Logger);
            }
            catch (Exception ex)
            {
                // If the await throws, resp is never reassigned and stays the fresh JsonResponse,
                // which now gets Success false and a generic message; the exception text goes only
                // to the log under "UpdateError".
                resp.Success = false;
                resp.Message = "Update error!";
                Logger.Log(userCompanyId, "UpdateError", LogHelper.GetExceptionMessage(ex), null);
            }
            // Success and failure both come back as HTTP 200 through JsonResult, so callers must
            // check Success in the body.
            return new JsonResult(resp);
        }
    }
}
