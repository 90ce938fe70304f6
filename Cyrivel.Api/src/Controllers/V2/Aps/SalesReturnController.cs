/*
 * Serves sales-return sorting and return-posting endpoints by forwarding each call to the static
 * SalesReturn logic and wrapping its result in a JsonResult. Each action first checks
 * AclHelper.hasApiAccess against the SalesReturn controller, with View for the two reads and
 * Update for the six postings; a refusal yields Success false and a fixed message. The posting
 * actions share one retry pattern: three attempts, a random pause of 500 to 2000 ms after each of
 * the first two exceptions, and a rethrow of the third. The normal and sorting postings pass
 * company id and user id, while the two van postings pass only the user id.
 */
using JsonDataClass;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Threading.Tasks;
using Serilog;
using Cyrivel.Core.Helpers;
using Cyrivel.Api.Middleware;
using Cyrivel.Api.Services;
using Cyrivel.Core.V2.Logics;
using JsonDataClass.HHT;

namespace Cyrivel.Api.Controllers.V2.Aps
{
    [Route("api/v2/aps/[controller]")]
    [ApiController]
    [ApiExplorerSettings(IgnoreApi = true)]

    public class SalesReturnController : ControllerBase
    {

        /// <summary>
        /// Supplies the caller's username and company id for the ACL checks, and the user and
        /// company ids for the posting calls.
        /// </summary>
        private readonly IUserService _userService;
        public SalesReturnController(IUserService userService)
        {
            _userService = userService;
        }

        [ApiKeyOrTokenAuthorize]
        [Route("GetSortingOrders")]
        [HttpGet]
        public async Task<JsonResult> GetSortingOrders(ulong WarehouseId)
        {
            var resp = new JsonOrdersResponse();
            // Reads are checked with the View action, whereas the postings below use Update.
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(),
                                        ActionType.View.ToString(), ControllerType.SalesReturn.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                resp = await Core.V2.Logics.SalesReturn.GetSortingOrdersAps(WarehouseId).ConfigureAwait(false);
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
            }
            return new JsonResult(resp);

        }


        [ApiKeyOrTokenAuthorize]
        [Route("GetSortingDetails")]
        [HttpGet]
        public async Task<JsonResult> GetSortingDetails(ulong OrderId)
        {
            // Created here so that a denied caller still gets a response object to fill with
            // failure fields.
            var resp = new JsonSkuResponse();
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(),
                                        ActionType.View.ToString(), ControllerType.SalesReturn.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                // The order id goes to the logic unchanged, and its result replaces the empty
                // response.
                resp = await Core.V2.Logics.SalesReturn.GetSortingDetailsAps(OrderId).ConfigureAwait(false);
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
            }
            return new JsonResult(resp);

        }


        [ApiKeyOrTokenAuthorize]
        [Route("UpdateFullNormalSalesReturn")]
        [HttpPost]
        public async Task<JsonResult> UpdateFullNormalSalesReturn(JsonSerialAdjustPosting requestBody)
        {
            var Logger = new LogHelper();
            var resp = new JsonResponse();
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(),
                                        ActionType.Update.ToString(), ControllerType.SalesReturn.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                // Three allows the first attempt plus two retries, and only thrown exceptions use
                // them up.
                var retryCount = 3;
                while (retryCount > 0)
                {
                    try
                    {
                        // A result with Success false is returned as it is; only thrown exceptions
                        // are retried.
                        resp = await Core.V2.Logics.SalesReturn.UpdateFullNormalSalesReturnAps(requestBody, _userService.GetUserCompanyId(), _userService.GetUserId()).ConfigureAwait(false);
                        retryCount = 0;
                    }
                    catch (Exception ex)
                    {
                        //Log all exceptions
                        if (retryCount > 1)
                        {
                            retryCount -= 1;
                            var milliseconds = 500;
                            var rnd = new Random();
                            // The log entry is written with a fixed company id of 1, labelled with
                            // this action's name and holding the exception's message and stack
                            // trace.
                            Logger.Log(1, "UpdateFullNormalSalesReturn", ex.Message + ": " + ex.StackTrace);
                            // Next(1, 5) gives 1 to 4, so the wait is 500, 1000, 1500 or 2000 ms.
                            await Task.Delay(rnd.Next(1, 5) * milliseconds);
                        }
                        else
                        {
                            // A bare throw sends the third exception on with its original stack
                            // trace, and the JsonResult below is not reached.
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
        [Route("UpdateFullVanSalesReturn")]
        [HttpPost]
        public async Task<JsonResult> UpdateFullVanSalesReturn(JsonSerialAdjustPosting requestBody)
        {
            var Logger = new LogHelper();
            var resp = new JsonResponse();
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(),
                                        ActionType.Update.ToString(), ControllerType.SalesReturn.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                var retryCount = 3;
                while (retryCount > 0)
                {
                    try
                    {
                        // Van returns take only the user id; no company id reaches this logic.
                        resp = await Core.V2.Logics.SalesReturn.UpdateFullVanSalesReturnAps(requestBody, _userService.GetUserId()).ConfigureAwait(false);
                        retryCount = 0;
                    }
                    catch (Exception ex)
                    {
                        //Log all exceptions
                        if (retryCount > 1)
                        {
                            // The counter falls 3 to 2 to 1 over two failures; a third failure
                            // finds it at 1 and rethrows.
                            retryCount -= 1;
                            var milliseconds = 500;
                            var rnd = new Random();
                            Logger.Log(1, "UpdateFullVanSalesReturn", ex.Message + ": " + ex.StackTrace);
                            await Task.Delay(rnd.Next(1, 5) * milliseconds);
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
        [Route("UpdateLooseNormalSalesReturn")]
        [HttpPost]
        public async Task<JsonResult> UpdateLooseNormalSalesReturn(JsonSerialAdjustPosting requestBody)
        {
            var Logger = new LogHelper();
            var resp = new JsonResponse();
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(),
                                        ActionType.Update.ToString(), ControllerType.SalesReturn.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                var retryCount = 3;
                while (retryCount > 0)
                {
                    try
                    {
                        // Company id comes before user id, the same order as the full normal
                        // return.
                        resp = await Core.V2.Logics.SalesReturn.UpdateLooseNormalSalesReturnAps(requestBody, _userService.GetUserCompanyId(), _userService.GetUserId()).ConfigureAwait(false);
                        // Ends the loop after the first attempt that does not throw.
                        retryCount = 0;
                    }
                    catch (Exception ex)
                    {
                        //Log all exceptions
                        if (retryCount > 1)
                        {
                            retryCount -= 1;
                            var milliseconds = 500;
                            var rnd = new Random();
                            Logger.Log(1, "UpdateLooseNormalSalesReturn", ex.Message + ": " + ex.StackTrace);
                            await Task.Delay(rnd.Next(1, 5) * milliseconds);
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
        [Route("UpdateLooseVanSalesReturn")]
        [HttpPost]
        public async Task<JsonResult> UpdateLooseVanSalesReturn(JsonSerialAdjustPosting requestBody)
        {
            var Logger = new LogHelper();
            var resp = new JsonResponse();
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(),
                                        ActionType.Update.ToString(), ControllerType.SalesReturn.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                var retryCount = 3;
                while (retryCount > 0)
                {
                    try
                    {
                        // Like the full van return, this passes only the user id.
                        resp = await Core.V2.Logics.SalesReturn.UpdateLooseVanSalesReturnAps(requestBody, _userService.GetUserId()).ConfigureAwait(false);
                        retryCount = 0;
                    }
                    catch (Exception ex)
                    {
                        //Log all exceptions
                        if (retryCount > 1)
                        {
                            retryCount -= 1;
                            var milliseconds = 500;
                            var rnd = new Random();
                            Logger.Log(1, "UpdateLooseVanSalesReturn", ex.Message + ": " + ex.StackTrace);
                            await Task.Delay(rnd.Next(1, 5) * milliseconds);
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
        [Route("UpdateFullSorting")]
        [HttpPost]
        public async Task<JsonResult> UpdateFullSorting(JsonSerialAdjustPosting requestBody)
        {
            var Logger = new LogHelper();
            var resp = new JsonResponse();
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(),
                                        ActionType.Update.ToString(), ControllerType.SalesReturn.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                var retryCount = 3;
                while (retryCount > 0)
                {
                    try
                    {
                        // Sorting postings pass company id and user id in the same order as the
                        // normal returns.
                        resp = await Core.V2.Logics.SalesReturn.UpdateFullSortingAps(requestBody, _userService.GetUserCompanyId(), _userService.GetUserId()).ConfigureAwait(false);
                        retryCount = 0;
                    }
                    catch (Exception ex)
                    {
                        //Log all exceptions
                        if (retryCount > 1)
                        {
                            retryCount -= 1;
                            var milliseconds = 500;
                            var rnd = new Random();
                            // Each retried failure is logged before the pause, so a call that
                            // finally succeeds can leave up to two entries.
                            Logger.Log(1, "UpdateFullSorting", ex.Message + ": " + ex.StackTrace);
                            await Task.Delay(rnd.Next(1, 5) * milliseconds);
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
        [Route("UpdateLooseSorting")]
        [HttpPost]
        public async Task<JsonResult> UpdateLooseSorting(JsonSerialAdjustPosting requestBody)
        {
            var Logger = new LogHelper();
            var resp = new JsonResponse();
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(),
                                        ActionType.Update.ToString(), ControllerType.SalesReturn.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                var retryCount = 3;
                while (retryCount > 0)
                {
                    try
                    {
                        // Loose sorting mirrors full sorting except for the logic method called.
                        resp = await Core.V2.Logics.SalesReturn.UpdateLooseSortingAps(requestBody, _userService.GetUserCompanyId(), _userService.GetUserId()).ConfigureAwait(false);
                        retryCount = 0;
                    }
                    catch (Exception ex)
                    {
                        //Log all exceptions
                        if (retryCount > 1)
                        {
                            retryCount -= 1;
                            var milliseconds = 500;
                            var rnd = new Random();
                            Logger.Log(1, "UpdateLooseSorting", ex.Message + ": " + ex.StackTrace);
                            await Task.Delay(rnd.Next(1, 5) * milliseconds);
                        }
                        else
                        {
                            // The exception from the last attempt propagates to the framework
                            // instead of becoming a JSON reply.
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
            // The response is either the logic's last result or the preset failure from a denied
            // ACL check.
            return new JsonResult(resp);

        }

    }

}
