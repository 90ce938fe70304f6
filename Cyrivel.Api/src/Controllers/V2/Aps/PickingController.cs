/*
 * Serves picking and unpicking endpoints. Read actions check GET access and update actions check
 * PUT access, both on the Picking controller, and each permitted call is forwarded to the static
 * Picking logic with its result wrapped in a JsonResult. A refused call returns a fresh response
 * with Success false and a fixed message. The three update actions run their logic in the same
 * retry loop: up to three attempts, a random pause of 500 to 2000 ms after each of the first two
 * exceptions, and a rethrow of the third. Only exceptions cause a retry; a response with Success
 * false ends the loop at once.
 */
using Cyrivel.Core.Helpers;
using Cyrivel.Core.V2.Logics;
using Cyrivel.Api.Middleware;
using Cyrivel.Api.Services;
using JsonDataClass;
using JsonDataClass.HHT;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;

namespace Cyrivel.Api.Controllers.V2.Aps
{
    [Route("api/v2/aps/[controller]")]
    [ApiController]
    [ApiExplorerSettings(IgnoreApi = true)]
    public class PickingController : ControllerBase
    {
        /// <summary>
        /// Supplies the caller's username, company id and user id for the ACL checks, the update
        /// calls and the log entries.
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
            JsonOrdersResponse resp = new();
            // The IP string and the GET action name feed the ACL lookup; on refusal the empty
            // response created above is sent with its failure fields set.
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(),
                    ActionType.GET.ToString(), ControllerType.Picking.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                resp = await Picking.GetPickingOrdersAps(WarehouseId, Type).ConfigureAwait(false);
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
        public async Task<JsonResult> GetPickingDetails(ulong OrderId, bool EnableBinPickingSuggestion = false, bool IsEcomm = false)
        {
            JsonSkuResponse resp = new();
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(),
                    ActionType.GET.ToString(), ControllerType.Picking.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                resp = await Picking.GetPickingDetailsAps(OrderId, EnableBinPickingSuggestion, IsEcomm).ConfigureAwait(false);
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
        public async Task<JsonResult> GetUnpickDetails(ulong PalletSerialId)
        {
            JsonSkuResponse resp = new();
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(),
                    ActionType.GET.ToString(), ControllerType.Picking.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                resp = await Picking.GetUnpickDetailsAps(PalletSerialId).ConfigureAwait(false);
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
            }
            return new JsonResult(resp);
        }

        [ApiKeyOrTokenAuthorize]
        [Route("CheckPickingPallet")]
        [HttpGet]
        public async Task<JsonResult> CheckPickingPallet(string PalletSerial)
        {
            JsonSerialResponse resp = new();
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(),
                    ActionType.GET.ToString(), ControllerType.Picking.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                resp = await Picking.CheckPickingPalletAps(PalletSerial).ConfigureAwait(false);
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
            }
            return new JsonResult(resp);
        }

        [ApiKeyOrTokenAuthorize]
        [Route("CheckPickingEpc")]
        [HttpGet]
        public async Task<JsonResult> CheckPickingEpc(List<string> EpcList)
        {
            JsonSkuResponse resp = new();
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(),
                    ActionType.GET.ToString(), ControllerType.Picking.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                resp = await Picking.CheckPickingEpcAps(EpcList).ConfigureAwait(false);
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
            }
            return new JsonResult(resp);
        }

        [ApiKeyOrTokenAuthorize]
        [Route("UpdatePicking")]
        [HttpPut]
        public async Task<JsonResult> UpdatePicking(JsonPickingPosting requestBody)
        {
            LogHelper Logger = new();
            JsonResponse resp = new();
            // Counts the attempts left: 3 allows the first call plus two retries.
            int retryCount = 3;
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(),
                    ActionType.PUT.ToString(), ControllerType.Picking.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                while (retryCount > 0)
                {
                    try
                    {
                        // The awaited result replaces the preset response only when the call
                        // returns normally.
                        resp = await Picking.UpdatePickingOrderAps(requestBody, _userService.GetUserId(), _userService.GetUserCompanyId());
                        // Setting the counter to zero is the only exit after a normal return;
                        // without it the same posting would be sent again.
                        retryCount = 0;
                    }
                    catch (System.Exception e)
                    {
                        // Trace: the first failure takes 3 to 2 and waits, and the second takes 2
                        // to 1 and waits. The third failure sees 1, fails this test and rethrows,
                        // so the caller gets the last exception.
                        if (retryCount > 1)
                        {
                            retryCount -= 1;
                            int delayMs = 500;
                            System.Random r = new();
                            Logger.Log(_userService.GetUserCompanyId(), "UpdatePicking", e.Message + ": " + e.StackTrace);
                            // Random.Next(1, 5) returns 1 to 4, so the pause is 500, 1000, 1500 or
                            // 2000 ms.
                            await Task.Delay(r.Next(1, 5) * delayMs);
                        }
                        else
                        {
                            // A bare throw keeps the original stack trace and skips the final
                            // JsonResult, so the reply is left to the framework's exception
                            // handling.
                            throw;
                        }
                    }
                }
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
            }
            return new JsonResult(resp);
        }

        [ApiKeyOrTokenAuthorize]
        [Route("UpdateEcommPicking")]
        [HttpPut]
        public async Task<JsonResult> UpdateEcommPicking(JsonPickingPosting requestBody)
        {
            LogHelper Logger = new();
            JsonResponse resp = new();
            int retryCount = 3;
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(),
                    ActionType.PUT.ToString(), ControllerType.Picking.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                while (retryCount > 0)
                {
                    try
                    {
                        // Same three-attempt schedule as UpdatePicking, but it posts to the
                        // e-commerce picking logic.
                        resp = await Picking.UpdateEcommPickingOrderAps(requestBody, _userService.GetUserId(), _userService.GetUserCompanyId());
                        // A failed result that does not throw is logged with its message and
                        // returned without a retry.
                        if (!resp.Success)
                            Logger.Log(_userService.GetUserCompanyId(), "UpdateEcommPicking", resp.Message);
                        retryCount = 0;
                    }
                    catch (System.Exception e)
                    {
                        if (retryCount > 1)
                        {
                            retryCount -= 1;
                            int delayMs = 500;
                            System.Random r = new();
                            Logger.Log(_userService.GetUserCompanyId(), "UpdatePicking", e.Message + ": " + e.StackTrace);
                            // After this pause the loop tries again with the same request body and
                            // user identity.
                            await Task.Delay(r.Next(1, 5) * delayMs);
                        }
                        else
                        {
                            throw;
                        }
                    }
                }
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
            }
            return new JsonResult(resp);
        }

        [ApiKeyOrTokenAuthorize]
        [Route("UpdateUnpick")]
        [HttpPut]
        public async Task<JsonResult> UpdateUnpick(JsonUnpickPosting requestBody)
        {
            LogHelper Logger = new();
            JsonResponse resp = new();
            int retryCount = 3;
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(),
                    ActionType.PUT.ToString(), ControllerType.Picking.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                while (retryCount > 0)
                {
                    try
                    {
                        // Only the user id is passed; the company id is used here just for
                        // logging.
                        resp = await Picking.UpdateUnpickAps(requestBody, _userService.GetUserId());
                        // A Success false result is logged once and then returned to the client
                        // unchanged.
                        if (!resp.Success)
                            Logger.Log(_userService.GetUserCompanyId(), "UpdateUnpick", resp.Message);
                        retryCount = 0;
                    }
                    catch (System.Exception e)
                    {
                        if (retryCount > 1)
                        {
                            retryCount -= 1;
                            int delayMs = 500;
                            System.Random r = new();
                            Logger.Log(_userService.GetUserCompanyId(), "UpdateUnpick", e.Message + ": " + e.StackTrace);
                            await Task.Delay(r.Next(1, 5) * delayMs);
                        }
                        else
                        {
                            // The exception from the third attempt leaves the action; the two
                            // earlier ones were only logged.
                            throw;
                        }
                    }
                }
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
            }
            return new JsonResult(resp);
        }
    }
}
