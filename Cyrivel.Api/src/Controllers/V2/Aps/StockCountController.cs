/*
 * Serves the APS stock-count HTTP endpoints. There is one read of a warehouse's active count
 * order, two EPC lookups for cartons and pallets, and three posting actions. Each hands the real
 * work to static methods on StockCount and wraps the result in a JsonResult. The order read and
 * the three postings first call AclHelper.hasApiAccess with the caller's username, company id,
 * action name, the StockCount controller name and remote IP; on refusal they return Success false
 * without calling StockCount. The postings retry the StockCount call, up to three attempts in
 * total, with a random pause between attempts.
 */
using JsonDataClass;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Threading.Tasks;
using Serilog;
using System.Collections.Generic;
using Cyrivel.Core.Helpers;
using Cyrivel.Api.Middleware;
using Cyrivel.Api.Services;
using Cyrivel.Core.V2.Logics;
using JsonDataClass.HHT;

namespace Cyrivel.Api.Controllers.V2.Aps
{
    /// <summary>
    /// [controller] resolves to "StockCount" from the class name, and IgnoreApi keeps these actions
    /// out of ApiExplorer-generated API descriptions.
    /// </summary>
    [Route("api/v2/aps/[controller]")]
    [ApiController]
    [ApiExplorerSettings(IgnoreApi = true)]

    public class StockCountController : ControllerBase
    {

        /// <summary>
        /// Supplies the caller's username, company id and user id, used for the access check, for
        /// logging and as the user id handed to each posting.
        /// </summary>
        private readonly IUserService _userService;
        public StockCountController(IUserService userService)
        {
            _userService = userService;
        }

        [ApiKeyOrTokenAuthorize]
        [Route("GetStockCountOrder")]
        [HttpGet]
        public async Task<JsonResult> GetStockCountOrder(int WarehouseId)
        {
            // Starts as an empty response so the refusal branch has an object to mark as failed;
            // when access is granted it is replaced by the StockCount result.
            var resp = new JsonStockCountOrderResponse();
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(),
                                        ActionType.View.ToString(), ControllerType.StockCount.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                // WarehouseId comes straight from the request with no range check in this method.
                resp = await StockCount.GetActiveStockCountOrderAps(WarehouseId).ConfigureAwait(false);
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
            }
            // A refused request still goes out through JsonResult with the default 200 status, so
            // callers must read Success to tell refusal from success.
            return new JsonResult(resp);

        }


        [ApiKeyOrTokenAuthorize]
        [Route("CheckStockCountCartonEpc")]
        [HttpGet]
        public async Task<JsonResult> CheckStockCountCartonEpc(List<string> EpcList)
        {
            var resp = new JsonSkuResponse();
            // These lookups call no hasApiAccess check and set Success true unconditionally;
            // whatever StockCount returns goes into Details unchanged.
            resp.Details = await StockCount.CheckStockCountCartonEpcAps(EpcList).ConfigureAwait(false);
            resp.Success = true;
            return new JsonResult(resp);

        }

        [ApiKeyOrTokenAuthorize]
        [Route("CheckStockCountPallet")]
        [HttpGet]
        public async Task<JsonResult> CheckStockCountPallet(List<string> EpcList)
        {
            var resp = new JsonSkuResponse();
            // Same shape as the carton lookup, but the EPCs are checked as pallets via
            // CheckStockCountPalletAps.
            resp.Details = await StockCount.CheckStockCountPalletAps(EpcList).ConfigureAwait(false);
            resp.Success = true;
            return new JsonResult(resp);

        }


        [ApiKeyOrTokenAuthorize]
        [Route("UpdateStockCount")]
        [HttpPost]
        public async Task<JsonResult> UpdateStockCount(JsonStockCountPosting requestBody)
        {
            var Logger = new LogHelper();
            var resp = new JsonResponse();
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(),
                                        ActionType.Update.ToString(), ControllerType.StockCount.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                // Counts remaining attempts, so at most three calls to StockCount are made.
                var retryCount = 3;
                while (retryCount > 0)
                {
                    try
                    {
                        resp = await StockCount.UpdateStockCountAps(requestBody, _userService.GetUserId()).ConfigureAwait(false);
                        // Zeroing the counter on success is the only normal way out of the loop;
                        // resp then holds that attempt's result.
                        retryCount = 0;
                    }
                    catch (Exception ex)
                    {
                        //Log all exceptions
                        if (retryCount > 1)
                        {
                            // Trace: the first failure drops 3 to 2 and waits, and the second
                            // drops 2 to 1 and waits. The third sees 1, fails the test above and
                            // rethrows, so only the first two failures are logged here.
                            retryCount -= 1;
                            var milliseconds = 500;
                            var rnd = new Random();
                            Logger.Log(_userService.GetUserCompanyId(), "UpdateStockCount", ex.Message + ": " + ex.StackTrace);
                            // rnd.Next(1, 5) returns 1 to 4, so the pause is 500, 1000, 1500 or
                            // 2000 ms, spreading repeated attempts over varying intervals.
                            await Task.Delay(rnd.Next(1, 5) * milliseconds);
                        }
                        else
                        {
                            // The final failure propagates out of the action with its original
                            // stack, so no JsonResponse is returned for it.
                            throw;
                        }
                    }
                }
            }
            else
            {
                // Reached only when the ACL check refuses; StockCount is never called and no retry
                // happens.
                resp.Success = false;
                resp.Message = "Not authenticated!";
            }
            return new JsonResult(resp);

        }


        [ApiKeyOrTokenAuthorize]
        [Route("UpdateLooseStockCount")]
        [HttpPost]
        public async Task<JsonResult> UpdateLooseStockCount(JsonStockCountPosting requestBody)
        {
            var Logger = new LogHelper();
            var resp = new JsonResponse();
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(),
                                        ActionType.Update.ToString(), ControllerType.StockCount.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                var retryCount = 3;
                while (retryCount > 0)
                {
                    try
                    {
                        // Same retry scheme as UpdateStockCount, applied to the loose-stock
                        // posting; the same requestBody object is passed again on each attempt.
                        resp = await StockCount.UpdateLooseStockCountAps(requestBody, _userService.GetUserId()).ConfigureAwait(false);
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
                            // Logs under the name "UpdateLooseStockCountAps", while the other two
                            // postings log under their action names.
                            Logger.Log(_userService.GetUserCompanyId(), "UpdateLooseStockCountAps", ex.Message + ": " + ex.StackTrace);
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
        [Route("UpdateStockCountPalletChecking")]
        [HttpPost]
        public async Task<JsonResult> UpdateStockCountPalletChecking(JsonStockCountPosting requestBody)
        {
            var Logger = new LogHelper();
            var resp = new JsonResponse();
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(),
                                        ActionType.Update.ToString(), ControllerType.StockCount.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                var retryCount = 3;
                while (retryCount > 0)
                {
                    try
                    {
                        // Third posting with the identical retry scheme, here for pallet checking;
                        // the user id is read from _userService on each attempt.
                        resp = await StockCount.UpdateStockCountPalletCheckingAps(requestBody, _userService.GetUserId()).ConfigureAwait(false);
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
                            Logger.Log(_userService.GetUserCompanyId(), "UpdateStockCountPalletChecking", ex.Message + ": " + ex.StackTrace);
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
                // As in the other actions, a refused caller gets a 200 JsonResult carrying Success
                // false rather than an error status.
                resp.Success = false;
                resp.Message = "Not authenticated!";
            }
            return new JsonResult(resp);

        }

    }

}
