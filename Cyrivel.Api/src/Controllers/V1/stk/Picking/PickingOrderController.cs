/*
 * Two API-key-protected actions for transfer orders. GetTransferOrder passes a timestamp and a
 * limit to XilnexApi.CreateOrder, and CancelTransferOrder passes a picking id to
 * XilnexApi.CancelPickingOrder. Both read the caller's company, user, username and debug flag,
 * build an action-specific LogHelper, and turn any exception from XilnexApi into a failed
 * JsonResponse logged under "UpdateError".
 */
using System;
using System.Threading.Tasks;
using Cyrivel.Api.Middleware;
using Cyrivel.Api.Services;
using Cyrivel.Core.Helpers;
using Cyrivel.Core.V1.Logics.Integration.STK;
using JsonDataClass.stk;
using Microsoft.AspNetCore.Mvc;

namespace Cyrivel.Api.Controllers.V1.stk.Picking
{
    [Route("api/v1/stk/Picking/[controller]")]
    [ApiController]
    public class PickingOrderController : Controller
    {
        private readonly IUserService _userService;

        public PickingOrderController(IUserService userService)
        {
            this._userService = userService;
        }

        [Route("GetTransferOrder")]
        [ApiKeyAuthorize]
        [HttpGet]
        public async Task<JsonResult> GetTransferOrder(string lastTimeStamp, int limit)
        {
            int compId = this._userService.GetUserCompanyId();
            int userId = this._userService.GetUserId();
            string username = this._userService.GetUsername();
            string ipAddress = Request.HttpContext.Connection.RemoteIpAddress.ToString();
            bool isDebug = this._userService.GetUserCompany().EnableDebugMode;
            JsonResponse resp = new JsonResponse();
            LogHelper Logger = new LogHelper()
            {
                Controller = "PickingOrderController",
                ClientIP = this.HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = username,
                Action = "GetTransferOrder"
            };

            try
            {
                // The result of CreateOrder becomes the whole response body on success.
                resp = await XilnexApi.CreateOrder(lastTimeStamp, limit, userId, username, compId, isDebug, Logger);
            }
            catch (Exception ex)
            {
                // resp is still the initial empty object here, so only Success and Message are set
                // before returning.
                resp.Success = false;
                resp.Message = "Update error!";
                Logger.Log(compId, "UpdateError", LogHelper.GetExceptionMessage(ex));
            }
            return new JsonResult(resp);
        }

        [Route("CancelTransferOrder")]
        [ApiKeyAuthorize]
        [HttpGet]
        public async Task<JsonResult> CancelTransferOrder(int pickingId)
        {
            int compId = this._userService.GetUserCompanyId();
            int userId = this._userService.GetUserId();
            string username = this._userService.GetUsername();
            string ipAddress = Request.HttpContext.Connection.RemoteIpAddress.ToString();
            bool isDebug = this._userService.GetUserCompany().EnableDebugMode;
            JsonResponse resp = new JsonResponse();
            LogHelper Logger = new LogHelper()
            {
                Controller = "PickingOrderController",
                ClientIP = this.HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = username,
                Action = "CancelTransferOrder"
            };

            try
            {
                resp = await XilnexApi.CancelPickingOrder(userId, username, compId, pickingId, isDebug, Logger);
            }
            catch (Exception ex)
            {
                resp.Success = false;
                resp.Message = "Update error!";
                // Exception details go to the log only; the caller sees just "Update error!".
                Logger.Log(compId, "UpdateError", LogHelper.GetExceptionMessage(ex));
            }
            return new JsonResult(resp);
        }
    }
}
