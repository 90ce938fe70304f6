/*
 * Exposes the handheld stock-count endpoints under api/v2/dorvanix: the active count order for a
 * warehouse and entity, EPC lookups, progress reads and posting of counted results. Each action
 * first checks API access for the caller's username, company and remote IP against the StockCount
 * controller with the Access action. A refused check returns Success false with "Not
 * authenticated!". Allowed requests go to the V2 core StockCount logic, and its response is
 * wrapped in a JsonResult; only the update path retries when the core call throws.
 */
using dto = JsonDataClass.HHT;
using hht = JsonDataClass.HHT;
using hht2 = JsonDataClass.Dorvanix.V2;

using Cyrivel.Api.Middleware;
using Cyrivel.Api.Services;
using Cyrivel.Core.Helpers;
using JsonDataClass;
using Microsoft.AspNetCore.Mvc;
using Swashbuckle.AspNetCore.Annotations;
using System;
using System.Linq;
using System.Threading.Tasks;

using cyrivelCore = Cyrivel.Core.Logics;
using cyrivelCore2 = Cyrivel.Core.V2.Logics;
using System.Collections.Generic;
using JsonDataClass.Dorvanix.V2;

namespace Cyrivel.Api.Controllers.V2.Dorvanix
{
    [Route("api/v2/dorvanix/[controller]")]
    [ApiController]
    [ApiExplorerSettings(IgnoreApi = true)]
    public class StockCountController : ControllerBase
    {
        private readonly IUserService _userService;
        private ILocalDataService _localDataService;

        public StockCountController(IUserService userService, ILocalDataService localDataService)
        {
            _userService = userService;
            _localDataService = localDataService;
        }

        [Authorize]
        [SwaggerOperation(Summary = "Get stock count order based on warehouse")]
        [Route("GetStockCountOrder")]
        [HttpGet]
        public async Task<JsonResult> GetStockCountOrder(int WarehouseId, int EntityId)
        {
            dto.JsonStockCountOrderResponse resp = new dto.JsonStockCountOrderResponse();

            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Access.ToString(), ControllerType.StockCount.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                // The core result replaces the empty response built above, so its Success and
                // Message are returned as they are.
                resp = await cyrivelCore2.StockCount.GetDorvanixActiveStockCountOrder(WarehouseId, EntityId).ConfigureAwait(false);
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
            }

            return new JsonResult(resp);
        }

        [Authorize]
        [SwaggerOperation(Summary = "Get EPC details for stock count")]
        [Route("CheckStockCountEpc")]
        [HttpGet]
        public async Task<JsonResult> CheckStockCountEpc(List<string> EpcList)
        {
            dto.JsonSkuResponse resp = new dto.JsonSkuResponse();

            if (!AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Access.ToString(), ControllerType.StockCount.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
                return new JsonResult(resp);
            }

            // A null or empty list returns the freshly built response without calling the core
            // logic, so Success keeps its default value.
            if (EpcList == null || !EpcList.Any())
            {
                return new JsonResult(resp);
            }

            // Blank entries are dropped and duplicates collapsed with the default string equality,
            // so ["A", " ", "A"] becomes ["A"]; if nothing is left, the next check returns early
            // in the same way.
            EpcList = EpcList.Where(epc => !string.IsNullOrWhiteSpace(epc)).Distinct().ToList();

            if (!EpcList.Any())
            {
                return new JsonResult(resp);
            }

            resp.Details = await cyrivelCore2.StockCount.CheckDorvanixStockCountEpc(EpcList).ConfigureAwait(false);
            resp.Success = true;

            return new JsonResult(resp);
        }

        [Authorize]
        [SwaggerOperation(Summary = "Get stock count progress")]
        [Route("CheckStockCountProgress")]
        [HttpGet]
        public async Task<JsonResult>  CheckStockCountProgress(hht2.JsonStockCountProgressRequest requestBody)
        {
            dto.JsonStockCountProgressResponse resp = new dto.JsonStockCountProgressResponse();

            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Access.ToString(), ControllerType.StockCount.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                resp = await cyrivelCore2.StockCount.CheckDorvanixStockCountProgress(requestBody).ConfigureAwait(false);
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
            }

            return new JsonResult(resp);
        }

        [Authorize]
        [SwaggerOperation(Summary = "Update stock count details")]
        [Route("UpdateStockCount")]
        [HttpPut]
        public async Task<JsonResult> UpdateStockCount(dto.JsonStockCountPosting requestBody)
        {
            var Logger = new LogHelper();
            hht2.JsonResponse resp = new hht2.JsonResponse();

            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Access.ToString(), ControllerType.StockCount.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                // Up to three attempts are made: after the first and second failures the exception
                // is logged and the call waits, and a third failure is rethrown to the caller.
                var retryCount = 3;
                while (retryCount > 0)
                {
                    try
                    {
                        resp = await cyrivelCore2.StockCount.UpdateDorvanixStockCount(requestBody, _userService.GetUserId());
                        // Setting the counter to zero ends the loop after a successful call.
                        retryCount = 0;
                    }
                    catch (Exception ex)
                    {
                        if (retryCount > 1)
                        {
                            retryCount--;
                            var delayTime = 500; //Milliseconds
                            var gen = new Random();

                            Logger.Log(1, "UpdateStockCount", ex.Message + ": " + ex.StackTrace);
                            // Random.Next(1, 5) yields 1 to 4, so the wait before the next attempt
                            // is 500, 1000, 1500 or 2000 milliseconds.
                            await Task.Delay(gen.Next(1, 5) * delayTime);
                        }
                        else throw;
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
