/*
 * Serves the handheld-terminal picking and unpicking calls under api/v2/hht/Picking. Each action
 * checks the caller, hands the request to the static Picking logic class and wraps whatever comes
 * back in a JsonResult. Caller identity comes from the injected IUserService and is combined with
 * the remote IP in AclHelper.hasApiAccess, always under the PickAdd action of the Picking
 * controller type. The Pending variants reject a zero id with HTTP 400 before the access check
 * runs, while the older reads only check access. The posting action tries the logic call up to
 * three times, with a random pause between tries.
 */
using Cyrivel.Api.Middleware;
using Cyrivel.Api.Services;
using Cyrivel.Core.V2.Helpers;
using Cyrivel.Core.V2.Logics;
using JsonDataClass.HHT;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Cyrivel.Api.Controllers.V2.HHT
{
    /// <summary>
    /// [controller] resolves to Picking, so every route is api/v2/hht/Picking/{route name}.
    /// IgnoreApi keeps these actions out of the generated API description.
    /// </summary>
    [Route("api/v2/hht/[controller]")]
    [ApiController]
    [ApiExplorerSettings(IgnoreApi = true)]
    public class PickingController : ControllerBase
    {
        /// <summary>
        /// Gives the caller's username and company id for access checks, and the user id passed to
        /// Picking.UpdatePicking. It is read on every call rather than copied into fields.
        /// </summary>
        private readonly IUserService _userService;

        public PickingController(IUserService userService)
        {
            _userService = userService;
        }

        [ApiKeyOrTokenAuthorize]
        [Route("GetPickingOrders")]
        [HttpGet]
        public async Task<JsonResult> GetPickingOrders(ulong WarehouseId, string Type = "")
        {
            JsonOrdersResponse resp = new JsonOrdersResponse();

            // Read-only listings are gated by PickAdd, the same action and controller pair used by
            // every action in this controller that checks access.
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), JsonDataClass.ActionType.PickAdd.ToString(), JsonDataClass.ControllerType.Picking.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                resp = await Picking.GetPickingOrdersHHT(WarehouseId, Type).ConfigureAwait(false);
            }
            else
            {
                // resp is still the freshly built empty response, so only Success and Message
                // carry meaning. The HTTP status is left unchanged.
                resp.Success = false;
                resp.Message = "Not authenticated!";
            }

            return new JsonResult(resp);
        }

        [ApiKeyOrTokenAuthorize]
        [Route("GetUnpickOrders")]
        [HttpGet]
        public async Task<JsonResult> GetUnpickOrders(ulong WarehouseId)
        {
            JsonOrdersResponse resp = new JsonOrdersResponse();

            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), JsonDataClass.ActionType.PickAdd.ToString(), JsonDataClass.ControllerType.Picking.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                resp = await Picking.GetUnpickOrdersHHT(WarehouseId).ConfigureAwait(false);
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
            }

            return new JsonResult(resp);
        }

        [ApiKeyOrTokenAuthorize]
        [Route("GetPickingDetails")]
        [HttpGet]
        public async Task<JsonResult> GetPickingDetails(ulong OrderId, bool EnableBinPickingSuggestion = false)
        {
            JsonSkuResponse resp = new JsonSkuResponse();

            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), JsonDataClass.ActionType.PickAdd.ToString(), JsonDataClass.ControllerType.Picking.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                resp = await Picking.GetPickingDetailsHHT(OrderId, EnableBinPickingSuggestion).ConfigureAwait(false);
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
            }

            return new JsonResult(resp);
        }

        [ApiKeyOrTokenAuthorize]
        [Route("GetUnpickDetails")]
        [HttpGet]
        public async Task<JsonResult> GetUnpickDetails(ulong OrderId)
        {
            JsonSkuResponse resp = new JsonSkuResponse();

            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), JsonDataClass.ActionType.PickAdd.ToString(), JsonDataClass.ControllerType.Picking.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                resp = await Picking.GetUnpickDetailsHHT(OrderId).ConfigureAwait(false);
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
            }

            return new JsonResult(resp);
        }

        [ApiKeyOrTokenAuthorize]
        [Route("GetPickingBinSuggestion")]
        [HttpGet]
        public async Task<JsonResult> GetPickingBinSuggestion(ulong ItemMasterId, ulong ItemUomId, int WarehouseId)
        {
            JsonBinResponse resp = new JsonBinResponse();

            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), JsonDataClass.ActionType.PickAdd.ToString(), JsonDataClass.ControllerType.Picking.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                resp = await Picking.GetPickingBinSuggestionAps(ItemMasterId, ItemUomId, WarehouseId).ConfigureAwait(false);
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
            }

            return new JsonResult(resp);
        }

        [ApiKeyOrTokenAuthorize]
        [Route("GetPendingPickingOrders")]
        [HttpGet]
        public async Task<JsonResult> GetPendingPickingOrders(ulong WarehouseId, string Type = "")
        {
            JsonOrdersResponse resp = new JsonOrdersResponse();

            // WarehouseId is unsigned, so this test is true only for 0. For example, WarehouseId=0
            // returns 400 with Success false and Picking is never called.
            if (WarehouseId <= 0)
            {
                resp.Success = false;
                resp.Message = "Warehouse Id does not exist";

                // JsonResult sets no status of its own, so the 400 written to Response here is
                // what the client receives.
                Response.StatusCode = 400;

                return new JsonResult(resp);
            }

            // Validation comes first, so a zero id gets 400 even from a caller without access. A
            // denied caller gets Success false without a 400.
            if (!AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), JsonDataClass.ActionType.PickAdd.ToString(), JsonDataClass.ControllerType.Picking.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";

                return new JsonResult(resp);
            }

            resp = await Picking.GetPendingPickingOrders(WarehouseId, Type).ConfigureAwait(false);

            return new JsonResult(resp);
        }

        /// <summary>
        /// This action shares the C# name GetUnpickOrders with the earlier one but is reached
        /// through the GetPendingUnpickOrders route. It adds Type and the zero-id check, and calls
        /// Picking.GetUnpickOrders instead of the HHT variant.
        /// </summary>
        [ApiKeyOrTokenAuthorize]
        [Route("GetPendingUnpickOrders")]
        [HttpGet]
        public async Task<JsonResult> GetUnpickOrders(ulong WarehouseId, string Type = "")
        {
            JsonOrdersResponse resp = new JsonOrdersResponse();

            if (WarehouseId <= 0)
            {
                resp.Success = false;
                resp.Message = "Warehouse Id does not exist";

                Response.StatusCode = 400;

                return new JsonResult(resp);
            }

            if (!AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), JsonDataClass.ActionType.PickAdd.ToString(), JsonDataClass.ControllerType.Picking.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";

                return new JsonResult(resp);
            }

            resp = await Picking.GetUnpickOrders(WarehouseId, Type).ConfigureAwait(false);

            return new JsonResult(resp);
        }

        [ApiKeyOrTokenAuthorize]
        [Route("GetPendingPickingDetails")]
        [HttpGet]
        public async Task<JsonResult> GetPendingPickingDetails(ulong OrderId)
        {
            JsonSkuResponse resp = new JsonSkuResponse();

            // OrderId is unsigned, so only 0 is rejected before the access check.
            if (OrderId <= 0)
            {
                resp.Success = false;
                resp.Message = "Selected order does not exist";

                Response.StatusCode = 400;

                return new JsonResult(resp);
            }

            if (!AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), JsonDataClass.ActionType.PickAdd.ToString(), JsonDataClass.ControllerType.Picking.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";

                return new JsonResult(resp);
            }

            resp = await Picking.GetPendingPickingDetails(OrderId).ConfigureAwait(false);

            return new JsonResult(resp);
        }

        [ApiKeyOrTokenAuthorize]
        [Route("GetPendingUnpickDetails")]
        [HttpGet]
        public async Task<JsonResult> GetPendingUnpickDetails(ulong OrderId)
        {
            JsonSkuResponse resp = new JsonSkuResponse();

            if (OrderId <= 0)
            {
                resp.Success = false;
                resp.Message = "Selected order does not exist";

                Response.StatusCode = 400;

                return new JsonResult(resp);
            }

            if (!AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), JsonDataClass.ActionType.PickAdd.ToString(), JsonDataClass.ControllerType.Picking.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";

                return new JsonResult(resp);
            }

            resp = await Picking.GetPendingUnpickDetails(OrderId).ConfigureAwait(false);

            return new JsonResult(resp);
        }

        /// <summary>
        /// No AclHelper call precedes this lookup. The response is exactly what
        /// Picking.CheckPickingEpcHHT returns.
        /// </summary>
        [ApiKeyOrTokenAuthorize]
        [Route("CheckPickingEpc")]
        [HttpGet]
        public async Task<JsonResult> CheckPickingEpc(List<string> EpcList)
        {
            JsonSkuResponse resp = new JsonSkuResponse();

            resp = await Picking.CheckPickingEpcHHT(EpcList).ConfigureAwait(false);

            return new JsonResult(resp);
        }

        [ApiKeyOrTokenAuthorize]
        [Route("UpdatePicking")]
        [HttpPost]
        public async Task<JsonResult> UpdatePicking(JsonPickingPosting requestBody)
        {
            JsonResponse resp = new JsonResponse();
            // Used only to record failed attempts that will be retried. The final failure is
            // rethrown, not logged here.
            var logHelper = new Cyrivel.Core.V2.Helpers.LogHelper();

            if (!AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), JsonDataClass.ActionType.PickAdd.ToString(), JsonDataClass.ControllerType.Picking.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";

                return new JsonResult(resp);
            }

            // Allows at most three attempts. Trace: failure with 3 gives 2 and a pause, failure
            // with 2 gives 1 and a pause, and a failure with 1 rethrows.
            int retryCount = 3;

            while (retryCount > 0)
            {
                try
                {
                    resp = await Picking.UpdatePicking(requestBody, _userService.GetUserId(), _userService.GetUserCompanyId());

                    // Zeroing the counter ends the loop after the first successful call.
                    retryCount = 0;
                }
                catch (Exception ex)
                {
                    if (retryCount > 1)
                    {
                        retryCount--;

                        int delayMs = 500;

                        Random random = new Random();

                        // Logs the action name with the exception message and stack trace before
                        // waiting.
                        logHelper.Log(ControllerContext.ActionDescriptor.ActionName, ex.Message + ": " + ex.StackTrace);

                        // random.Next(1, 5) yields 1 to 4, so the pause is 500, 1000, 1500 or 2000
                        // ms.
                        await Task.Delay(random.Next(1, 5) * delayMs);
                    }
                    else
                    {
                        // throw; keeps the original stack. The third failure therefore leaves the
                        // action as an exception rather than a JsonResult.
                        throw;
                    }
                }
            }

            return new JsonResult(resp);
        }
    }
}
