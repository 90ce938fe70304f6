/*
 * Exposes the Dorvanix version-2 picking endpoints as an ASP.NET Core API controller, with every
 * action requiring authorization. Each action passes its query or body parameters to a static
 * method on Picking and wraps or passes on the awaited result as a JsonResult. Read actions build
 * a typed response around a list and set Success from rules that differ per action. Write actions
 * also pass the caller's user id, username, company id and remote IP, taken from the injected
 * IUserService and the current HttpContext. UpdatePickingOrder first checks for a repeated
 * submission before doing any work.
 */
using System;
using System.Collections.Generic;
using Microsoft.AspNetCore.Mvc;
using Cyrivel.Core.V2.Logics;
using System.Text.Json;
using Cyrivel.Api.Services;
using System.Threading.Tasks;
using System.Linq;
using Serilog.Core;
using Cyrivel.Core.V2.Helpers;
using JsonDataClass.Dorvanix.V2;
using JsonDataClass.HHT;
using Cyrivel.Api.Middleware;
using JsonResponse = JsonDataClass.Dorvanix.V2.JsonResponse;

namespace Cyrivel.Api.Controllers.V2.Dorvanix
{
    /// <summary>
    /// The [controller] token takes the class name without its Controller suffix, so every action
    /// below is reached under api/v2/dorvanix/Picking followed by the action's own route segment.
    /// </summary>
    [Route("api/v2/dorvanix/[controller]")]
    [ApiController]
    public class PickingController : ControllerBase
    {
        /// <summary>
        /// Read only by the update and create actions, which take the user id, username and company
        /// id from it on each call.
        /// </summary>
        private readonly IUserService _userService;
        private ILocalDataService _localDataService;
        /// <summary>
        /// Both services come from dependency injection, and the controller keeps no other state
        /// between requests.
        /// </summary>
        public PickingController(IUserService userService, ILocalDataService localDataService)
        {
            _userService = userService;
            _localDataService = localDataService;
        }

        /// <summary>
        /// Get Picking Orders
        /// </summary>
        /// <param name="WarehouseId"></param>
        /// <param name="type"></param>
        /// <param name="IsUnpair"></param>
        /// <returns></returns>
        [Authorize]
        [Route("GetPickingOrders")]
        [HttpGet]
        public async Task<JsonResult> GetPickingOrders(int WarehouseId, string type, bool IsUnpair)
        {
            // The awaited order list goes straight into the response, and Success is set right
            // after, so the outcome is a success whatever the list holds.
            var resp = new JsonOrdersResponse { Orders = await Picking.GetDorvanixPickingOrders(WarehouseId, type, IsUnpair).ConfigureAwait(false) };
            resp.Success = true;

            // An empty order list is not reported as a failure: Success stays true and only the
            // Message changes, so clients must check the count or the message to tell "no orders"
            // apart.
            if (resp.Orders.Count < 1)
            {
                resp.Success = true;
                resp.Message = "No orders found";
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Get Picking Details
        /// </summary>
        /// <param name="OrderId"></param>
        /// <param name="Type"></param>
        /// <returns></returns>
        [Authorize]
        [Route("GetPickingDetails")]
        [HttpGet]
        public async Task<JsonResult> GetPickingDetails(ulong OrderId, string Type)
        {
            // The ulong id is cast to Int64 in the default unchecked context, so an id above
            // Int64.MaxValue reaches Picking as a negative number.
            var resp = new JsonSkuResponse { Details = await Picking.GetDorvanixPickingOrderDetails((Int64)OrderId).ConfigureAwait(false) };

            // The cast to int keeps only the low 32 bits; for example, an OrderId of 4294967297 is
            // echoed back as 1, while the detail lookup above used the full value.
            resp.OrderId = (int)OrderId;
            resp.Success = true;

            return new JsonResult(resp);
        }

        /// <summary>
        /// Check Picking Epc
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        [Authorize]
        [Route("CheckPickingEpc")]
        [HttpPost]
        public async Task<JsonResult> CheckPickingEpc(JsonSerialRequest request)
        {
            // Success is set to true however many serials come back, including none.
            var resp = new JsonSerialResponse { Serials = await Picking.CheckDorvanixPickingEpc(request).ConfigureAwait(false) };

            resp.Success = true;

            return new JsonResult(resp);
        }

        /// <summary>
        /// Check Amendment Picking Epc
        /// </summary>
        /// <param name="EpcList"></param>
        /// <returns></returns>
        [Authorize]
        [Route("CheckAmendementPickingEpc")]
        [HttpGet]
        public async Task<JsonResult> CheckAmendementPickingEpc(List<string> EpcList)
        {
            // The EPC list is handed on as bound, and Success is set to true whatever the lookup
            // returns.
            var resp = new JsonSerialResponse { Serials = await Picking.CheckDorvanixAmendementPickingEpc(EpcList).ConfigureAwait(false) };

            resp.Success = true;

            return new JsonResult(resp);
        }

        /// <summary>
        /// Check Ecomm Picking Epc
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        [Authorize]
        [Route("CheckEcommPickingEpc")]
        [HttpPost]
        public async Task<JsonResult> CheckEcommPickingEpc(JsonSerialRequest request)
        {
            // Unlike CheckPickingEpc, this action sets Success only when at least one serial is
            // returned; otherwise Success keeps the value the response object was created with.
            var resp = new JsonSerialResponse { Serials = await Picking.CheckDorvanixEcommPickingEpc(request).ConfigureAwait(false) };

            if (resp.Serials.Count > 0) resp.Success = true;

            return new JsonResult(resp);
        }

        /// <summary>
        /// Check Picking Container
        /// </summary>
        /// <param name="containerId"></param>
        /// <param name="pickingId"></param>
        /// <returns></returns>
        [Authorize]
        [Route("CheckPickingContainer")]
        [HttpGet]
        public async Task<JsonResult> CheckPickingContainer(string containerId, ulong pickingId)
        {
            // The response object comes whole from Picking, so Success and Message are decided
            // there, not in this action.
            var resp = await Picking.CheckDorvanixPickingContainer(containerId, pickingId).ConfigureAwait(false);
            return new JsonResult(resp);
        }

        /// <summary>
        /// Check Transfer Receiving Container
        /// </summary>
        /// <param name="ContainerId"></param>
        /// <param name="OrderId"></param>
        /// <returns></returns>
        [Authorize]
        [Route("CheckTransferReceivingContainer")]
        [HttpGet]
        public async Task<JsonResult> CheckTransferReceivingContainer(string ContainerId, ulong OrderId)
        {
            // The response type here is the HHT JsonResponse, not the Dorvanix V2 one aliased at
            // the top of the file.
            var resp = await Picking.CheckDorvanixTransferReceivingContainer(ContainerId, OrderId).ConfigureAwait(false);
            return new JsonResult(resp);
        }

        /// <summary>
        /// Query Picking Container
        /// </summary>
        /// <param name="containerId"></param>
        /// <param name="warehouseId"></param>
        /// <param name="type"></param>
        /// <returns></returns>
        [Authorize]
        [Route("QueryPickingContainer")]
        [HttpGet]
        public async Task<JsonResult> QueryPickingContainer(string containerId, int warehouseId, string type)
        {
            // Passed through unchanged, like CheckPickingContainer, with no success rule applied
            // here.
            var resp = await Picking.QueryDorvanixPickingContainer(containerId, warehouseId, type).ConfigureAwait(false);
            return new JsonResult(resp);
        }

        /// <summary>
        /// Query Picking Sku By Container
        /// </summary>
        /// <param name="containerId"></param>
        /// <returns></returns>
        [Authorize]
        [Route("QueryPickingSkuByContainer")]
        [HttpGet]
        public async Task<JsonResult> QueryPickingSkuByContainer(string containerId)
        {
            var resp = new JsonSkuResponse { Details = await Picking.QueryDorvanixPickingSkuByContainer(containerId).ConfigureAwait(false) };

            // The OrderId and OrderNo below are read only when at least one detail row exists, so
            // FirstOrDefault never returns null at this point.
            if (resp.Details.Count > 0)
            {
                resp.Success = true;

                // The order identity of the whole response is taken from the first detail row, and
                // its OrderId is cast to int, so values beyond the int range lose their high bits.
                resp.OrderId = (int)resp.Details.FirstOrDefault().OrderId;
                resp.OrderNo = resp.Details.FirstOrDefault().OrderNo;
            }
            return new JsonResult(resp);
        }

        /// <summary>
        /// Query Picking Order
        /// </summary>
        /// <param name="orderNo"></param>
        /// <param name="type"></param>
        /// <param name="warehouseId"></param>
        /// <returns></returns>
        [Authorize]
        [Route("QueryPickingOrder")]
        [HttpGet]
        public async Task<JsonResult> QueryPickingOrder(string orderNo, string type, int warehouseId)
        {
            var resp = await Picking.QueryDorvanixPickingOrder(orderNo, type, warehouseId).ConfigureAwait(false);
            return new JsonResult(resp);
        }

        /// <summary>
        /// Get Picking Containers By Order
        /// </summary>
        /// <param name="pickingId"></param>
        /// <returns></returns>
        [Authorize]
        [Route("GetPickingContainersByOrder")]
        [HttpGet]
        public async Task<JsonResult> GetPickingContainersByOrder(ulong pickingId)
        {
            // Success is set only when the container list is not empty; the order id is not echoed
            // back, unlike GetPickingDetails.
            var resp = new JsonSkuResponse { Details = await Picking.GetDorvanixPickingContainersByOrder(pickingId).ConfigureAwait(false) };

            if (resp.Details.Count > 0)
            {
                resp.Success = true;
            }
            return new JsonResult(resp);
        }

        /// <summary>
        /// Update Picking Order
        /// </summary>
        /// <param name="requestBody"></param>
        /// <returns></returns>
        [Authorize]
        [Route("UpdatePickingOrder")]
        [HttpPut]
        public async Task<JsonResult> UpdatePickingOrder(JsonSerialPosting requestBody)
        {
            var resp = new JsonResponse();
            // The submission id in the body is checked before any work, and the returned status
            // code decides whether the pairing update runs.
            string submissionStatus = StandardHelper.CheckDuplicateSubmission(requestBody.SubmissionId);

            // Only the status codes "0" and "3" let the update go ahead; any other code skips it
            // entirely.
            if (submissionStatus == "0" || submissionStatus == "3")
            {
                // Identity and the client IP are read from the current request on each call and
                // passed with the body, and the response from Picking replaces the empty one built
                // above.
                resp = await Picking.UpdateDorvanixPickingOrderPairing(requestBody, _userService.GetUserId(), _userService.GetUsername(), HttpContext.Connection.RemoteIpAddress.ToString(), _userService.GetUserCompanyId()).ConfigureAwait(false);
            }
            else
            {
                // A skipped submission still reports success with a fixed message, so a client
                // that resends the same SubmissionId sees a success and the update does not run
                // again.
                resp.Success = true;
                resp.Message = "Data has been submitted for processing.";
            }
            return new JsonResult(resp);
        }

        /// <summary>
        /// Update Picking Order Container
        /// </summary>
        /// <param name="requestBody"></param>
        /// <returns></returns>
        [Authorize]
        [Route("UpdatePickingOrderContainer")]
        [HttpPut]
        public async Task<JsonResult> UpdatePickingOrderContainer(JsonOutboundCartonAmendPosting requestBody)
        {
            var resp = new JsonResponse();
            // Picking returns only a boolean here, so the response carries Success and never a
            // Message set by this action.
            resp.Success = await Picking.UpdateDorvanixPickingOrderContainer(requestBody, _userService.GetUserId(), _userService.GetUsername(), HttpContext.Connection.RemoteIpAddress.ToString(), _userService.GetUserCompanyId()).ConfigureAwait(false);

            return new JsonResult(resp);
        }

        /// <summary>
        /// Update Outlet Picking Order Container
        /// </summary>
        /// <param name="requestBody"></param>
        /// <returns></returns>
        [Authorize]
        [Route("UpdateOutletPickingOrderContainer")]
        [HttpPut]
        public async Task<JsonResult> UpdateOutletPickingOrderContainer(JsonOutboundCartonAmendPosting requestBody)
        {
            var resp = new JsonResponse();
            // Same shape as UpdatePickingOrderContainer, with the same identity arguments, but it
            // calls the outlet variant on Picking.
            resp.Success = await Picking.UpdateDorvanixOutletPickingOrderContainer(requestBody, _userService.GetUserId(), _userService.GetUsername(), HttpContext.Connection.RemoteIpAddress.ToString(), _userService.GetUserCompanyId()).ConfigureAwait(false);

            return new JsonResult(resp);
        }

        /// <summary>
        /// Update Ecomm Sales Return
        /// </summary>
        /// <param name="requestBody"></param>
        /// <returns></returns>
        [Authorize]
        [Route("UpdateEcommSalesReturn")]
        [HttpPut]
        public async Task<JsonResult> UpdateEcommSalesReturn(JsonSerialPosting requestBody)
        {
            var resp = new JsonResponse();

            // The empty response built above is replaced by the awaited result, so Success and
            // Message come wholly from Picking.
            resp = await Picking.UpdateDorvanixEcommSalesReturn(requestBody, _userService.GetUserId(), _userService.GetUsername(), HttpContext.Connection.RemoteIpAddress.ToString(), _userService.GetUserCompanyId()).ConfigureAwait(false);

            return new JsonResult(resp);
        }

        /// <summary>
        /// Create Transfer Picking
        /// </summary>
        /// <param name="requestBody"></param>
        /// <returns></returns>
        [Authorize]
        [Route("CreateTransferPicking")]
        [HttpPost]
        public async Task<JsonResult> CreateTransferPicking(JsonSerialPosting requestBody)
        {
            // This is the only action that builds a LogHelper; it records controller, action,
            // client IP, username and company id, and is passed into the create call along with
            // the usual identity arguments.
            var logHelper = new LogHelper
            {
                Controller = "Picking",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "CreateTransferPicking",
                CompId = _userService.GetUserCompanyId()
            };

            var resp = new JsonResponse();
            // The client IP and username are read again here for the call itself, so they match
            // the values stored in the LogHelper above.
            resp = await Picking.CreateDorvanixTransferPicking(requestBody, _userService.GetUserId(), _userService.GetUsername(), HttpContext.Connection.RemoteIpAddress.ToString(), _userService.GetUserCompanyId(), logHelper).ConfigureAwait(false);

            return new JsonResult(resp);
        }
    }
}
