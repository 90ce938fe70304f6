/*
 * Serves handheld issuance: it lists pending orders for a warehouse, lists an order's pending
 * SKUs, checks scanned EPC values and posts the issuance. The two listing endpoints reject an
 * invalid ID with HTTP 400 before they call the Issuance logic. Posting wraps the logic call in a
 * bounded retry loop that waits a random delay between attempts.
 */
using Cyrivel.Api.Middleware;
using Cyrivel.Api.Services;
using Cyrivel.Core.V2.Logics;
using JsonDataClass.HHT;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Cyrivel.Api.Controllers.V2.HHT
{
    [Route("api/v2/hht/[controller]")]
    [ApiController]
    [ApiExplorerSettings(IgnoreApi = true)]
    public class IssuanceController : ControllerBase
    {
        private readonly IUserService _userService;

        public IssuanceController(IUserService userService)
        {
            _userService = userService;
        }

        [ApiKeyOrTokenAuthorize]
        [Route("GetPendingIssuanceOrders")]
        [HttpGet]
        public async Task<JsonResult> GetPendingIssuanceOrders(int WarehouseId)
        {
            JsonOrdersResponse resp = new JsonOrdersResponse();

            // Rejects zero or negative IDs. Any positive value passes, and whether the warehouse
            // exists is left to the logic layer.
            if (WarehouseId <= 0)
            {
                resp.Success = false;
                resp.Message = "Warehouse Id does not exist";

                // The status is set on Response directly, while the body still carries Success
                // false and the message.
                Response.StatusCode = 400;

                return new JsonResult(resp);
            }

            resp = await Issuance.GetPendingIssuanceOrders(WarehouseId).ConfigureAwait(false);

            return new JsonResult(resp);
        }

        [ApiKeyOrTokenAuthorize]
        [Route("GetPendingIssuanceDetails")]
        [HttpGet]
        public async Task<JsonResult> GetPendingIssuanceDetails(ulong OrderId)
        {
            JsonSkuResponse resp = new JsonSkuResponse();

            // OrderId is unsigned, so this check catches only zero.
            if (OrderId <= 0)
            {
                resp.Success = false;
                resp.Message = "Selected order does not exist";

                Response.StatusCode = 400;

                return new JsonResult(resp);
            }

            resp = await Issuance.GetPendingIssuanceDetails(OrderId).ConfigureAwait(false);

            return new JsonResult(resp);
        }

        [ApiKeyOrTokenAuthorize]
        [Route("CheckIssuanceEpc")]
        [HttpGet]
        public async Task<JsonResult> CheckIssuanceEpc(List<string> EpcList)
        {
            JsonSkuResponse resp = new JsonSkuResponse();

            resp = await Issuance.CheckIssuanceEpc(EpcList).ConfigureAwait(false);

            return new JsonResult(resp);
        }

        [ApiKeyOrTokenAuthorize]
        [Route("UpdateIssuance")]
        [HttpPost]
        public async Task<JsonResult> UpdateIssuance(JsonIssuancePosting requestBody)
        {
            JsonResponse resp = new JsonResponse();
            var logHelper = new Cyrivel.Core.V2.Helpers.LogHelper();

            // Allows three attempts in total. If the first attempt fails, the counter drops from 3
            // to 2. If the second fails, it drops from 2 to 1. A third failure finds the counter
            // at 1 and rethrows the exception to the caller.
            int retryCount = 3;

            while (retryCount > 0)
            {
                try
                {
                    resp = await Issuance.UpdateIssuance(requestBody, _userService.GetUserId(), _userService.GetUserCompanyId());

                    // Setting the counter to zero ends the loop after the first successful
                    // attempt.
                    retryCount = 0;
                }
                catch (Exception ex)
                {
                    if (retryCount > 1)
                    {
                        retryCount--;

                        int delayMs = 500;

                        Random random = new Random();

                        // Only failures that will be retried are logged here; the final failure is
                        // rethrown without a log entry.
                        logHelper.Log(ControllerContext.ActionDescriptor.ActionName, ex.Message + ": " + ex.StackTrace);

                        // Random.Next(1, 5) yields 1 to 4, so the wait before the next attempt is
                        // 500, 1000, 1500 or 2000 ms.
                        await Task.Delay(random.Next(1, 5) * delayMs);
                    }
                    else
                    {
                        throw;
                    }
                }
            }

            return new JsonResult(resp);
        }
    }
}
