/*
 * Handles delivery-order calls from the APS LMS side: cancelling an order, registering a vehicle
 * against one or more orders, pushing an order's creation or issuance to LMS through ApsLmsCaller,
 * and reading an order by id or reference number. CancelOrder and RegisterVehicle follow the same
 * sequence. Each reads the caller's identity, builds a request snapshot with masked headers, opens
 * one Serilog context and logs the incoming call, then validates. It hands the work to
 * ApsDeliveryOrderService, logs whichever response it returns, and turns any exception into a 500.
 * The two lookup actions and the cancel check read orders through the static DeliveryOrderService
 * rather than the injected service.
 */
using Cyrivel.Api.Middleware;
using Cyrivel.Api.Models;
using Cyrivel.Api.Services;
using Cyrivel.Core.Helpers;
using Cyrivel.Core.Services;
using Cyrivel.Core.V1.Helpers;
using Cyrivel.Core.V1.Logics.Integration.APS;
using Cyrivel.Data.Model;
using Dapper;
using JsonDataClass;
using JsonDataClass.APS;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Serilog;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;

namespace Cyrivel.Api.Controllers.V1.APS
{
    [Route("api/v1/aps/[controller]")]
    [ApiExplorerSettings(IgnoreApi = true)]
    [ApiController]
    public class DeliveryOrderController : ControllerBase
    {
        /// <summary>
        /// Supplies the caller's user id, username and company id, which scope the service calls
        /// and attribute the log entries.
        /// </summary>
        private readonly IUserService _userService;
        /// <summary>
        /// Carries out the cancel and vehicle-registration work, and is reached only after the
        /// controller's own checks pass.
        /// </summary>
        private readonly ApsDeliveryOrderService _deliveryOrderService;

        public DeliveryOrderController
        (
            IUserService userService
            , ApsDeliveryOrderService deliveryOrderService
        )
        {
            _userService = userService;
            _deliveryOrderService = deliveryOrderService;
        }

        /// <summary>
        /// Decides which header values are written to logs as "***". Authorization and Cookie must
        /// match exactly, ignoring case, while "key" and "token" only need to appear anywhere in
        /// the name. For example, "X-Api-Key" and "RefreshToken" are masked, but "Content-Type" is
        /// logged as sent.
        /// </summary>
        private static bool IsSensitiveHeader(string name)
        {
            return name.Equals("Authorization", StringComparison.OrdinalIgnoreCase)
                || name.Equals("Cookie", StringComparison.OrdinalIgnoreCase)
                || name.IndexOf("key", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("token", StringComparison.OrdinalIgnoreCase) >= 0;
        }


        /// <summary>
        /// Cancel order.
        /// </summary>
        [ApiKeyAuthorize]
        [HttpPost("Cancel")]
        public async Task<IActionResult> CancelOrder([FromBody] ApsCancelDeliveryOrderJson request)
        {
            // The company id and user id are passed to CancelDeliveryOrderAsync, and the username
            // labels the log context.
            var userId = _userService.GetUserId();
            var username = _userService.GetUsername();
            var compId = _userService.GetUserCompanyId();
            // This LogHelper is handed to the service, so the service's own log lines carry this
            // controller, action, client IP and user.
            var logger = new LogHelper
            {
                Controller = nameof(DeliveryOrderController),
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = nameof(CancelOrder)
            };

            // The request snapshot is logged as RequestMessage. Headers are copied into a
            // dictionary with masked values, and a header with several values becomes one
            // comma-joined string through StringValues.ToString.
            var requestData = new
            {
                RemoteIpAddress = HttpContext.Connection.RemoteIpAddress?.ToString(),
                HttpContext.Request.Method,
                HttpContext.Request.Path,
                HttpContext.Request.QueryString,
                Headers = HttpContext.Request.Headers.ToDictionary(h => h.Key, h => IsSensitiveHeader(h.Key) ? "***" : h.Value.ToString()),
                RequestBody = request
            };

            // One log context serves the request entry and whichever response entry ends the call,
            // so all of them share the same requestBy and username.
            var serilog = SerilogHelper.CreateLogContext(
                requestType: "Incoming",
                requestBy: username,
                username: username,
                requestMessage: requestData
            );

            // The reference number is captured before the try block so the catch block can still
            // put it in the error log.
            var refNo = request.DORefNo;

            // Any exception from the lookup, the checks or the cancellation becomes a 500 with a
            // fixed message. The exception detail goes only to the log.
            try
            {
                serilog.ForContext("RequestMessage", requestData, destructureObjects: true)
                    .Information("[Incoming] POST Delivery Order Cancallation Request From APS LMS, RefNo: {RefNo1}", refNo);

                using var db = new CyrivelDataEntities();
                using var conn = db.Database.Connection;

                // Get Delivery Order by provided refNo.
                var deliveryOrder = await DeliveryOrderService.GetDeliveryOrderByRefNoAsync(request.DORefNo, false);
                // An unknown reference number is answered with a 404 that echoes the number, and
                // the response is logged at error level.
                if (deliveryOrder == null)
                {
                    var notFoundResponse = new NotFoundResponse(request.DORefNo, "Delivery Order not found.");
                    serilog.ForContext("Response", notFoundResponse, destructureObjects: true)
                        .Error("[Incoming] POST Delivery Order Cancallation Response To APS LMS, RefNo: {RefNo1}", refNo);
                    return NotFound(new NotFoundResponse(request.DORefNo, "Delivery Order not found."));
                }

                // Check if the order if it can be cancelled.
                string errorMsg = string.Empty;

                // The ECOMM check runs first, so an ECOMM order that is also cancelled reports the
                // ECOMM message. This reads the order's a_order navigation.
                if (deliveryOrder.a_order.DocType == "ECOMM")
                {
                    errorMsg = "User is not allowed to cancel ECOMM order.";
                }
                else if (deliveryOrder.IsCancelled)
                {
                    errorMsg = "Delivery Order has been cancelled. User is not allowed to cancel the order.";
                }

                // A non-empty errorMsg rejects the request with a 400 before the service is
                // called, so nothing is changed.
                if (!string.IsNullOrEmpty(errorMsg))
                {
                    var badRequestResponse = new BadRequestResponse(request.DORefNo, errorMsg, null);
                    serilog.ForContext("Response", badRequestResponse, destructureObjects: true)
                        .Error("[Incoming] POST Delivery Order Cancellation Response To APS LMS, RefNo: {RefNo1}", refNo);
                    return BadRequest(badRequestResponse);
                }

                // This is reached only for an existing, non-ECOMM, not-yet-cancelled order. The
                // whole request is passed on, so the service sees every field, not just DORefNo.
                await _deliveryOrderService.CancelDeliveryOrderAsync(compId, userId, request, logger);

                var successResponse = new OkResponse(request.DORefNo, "Delivery Order cancelled successfully.");
                serilog.ForContext("Response", successResponse, destructureObjects: true)
                    .Information("[Incoming] POST Delivery Order Cancallation Response To APS LMS, RefNo: {RefNo1}", refNo);
                return Ok(successResponse);
            }
            catch (Exception ex)
            {
                var errorResponse = new InternalServerErrorResponse(request.DORefNo, "Delivery Order Cancallation hit an exception error! Please contact the administrator.");
                serilog.ForContext("Response", errorResponse, destructureObjects: true)
                    .Error(ex, "[Incoming] POST Delivery Order Cancallation hit an exception error, RefNo: {RefNo1}", refNo);
                return StatusCode(StatusCodes.Status500InternalServerError, errorResponse);
            }
        }


        /// <summary>
        /// Request body shared by PostDOCreation and PostDOIssuance. Because the controller is
        /// marked [ApiController], a missing RefNo fails [Required] and gets an automatic 400
        /// before either action runs.
        /// </summary>
        public record PostDOCreationDto(
            [Required] string RefNo
        );

        /// <summary>
        /// Sends an existing order's creation to LMS. This action has no request logging and no
        /// try/catch, so an exception from the query or the LMS call leaves the action as it is.
        /// </summary>
        [ApiKeyAuthorize]
        [HttpPost("LMS/PostDOCreation")]
        public async Task<IActionResult> PostDOCreation([FromBody] PostDOCreationDto model)
        {
            var userId = _userService.GetUserId();
            var compId = _userService.GetUserCompanyId();

            using var db = new CyrivelDataEntities();

            // Get Delivery Order by provided refNo.
            var delivery = db.a_delivery_order.FirstOrDefault(s => s.DeliveryRefNo == model.RefNo);
            // The order is matched on an exact DeliveryRefNo through Entity Framework. A miss
            // returns a 400 with an empty reference, unlike CancelOrder's 404.
            if (delivery == null)
            {
                BadRequestResponse response1 = new BadRequestResponse("", "Delivery Order not found");
                return BadRequest(response1);
            }

            // Post Creation
            ApsLmsCaller _caller = new();
            // Creation identifies the order to LMS by its DeliveryRefNo, whereas issuance uses the
            // numeric DeliveryOrderId.
            JsonSimpleResponse res = await _caller.PostDOCreation(compId, userId, delivery.DeliveryRefNo);
            // res.success alone chooses 200 or 400. The LMS response is embedded in both cases, so
            // the client sees LMS's own detail.
            if (res.success)
            {
                OkResponse response2 = new OkResponse(delivery.DeliveryRefNo, "Post DO Creation to LMS successfully.", res);
                return Ok(response2);
            }
            else
            {
                BadRequestResponse response3 = new BadRequestResponse(delivery.DeliveryRefNo, "Post DO Creation to LMS failed.", res);
                return BadRequest(response3);
            }
        }

        /// <summary>
        /// Same flow and request body as PostDOCreation. Only the LMS call and the identifier it
        /// sends differ.
        /// </summary>
        [ApiKeyAuthorize]
        [HttpPost("LMS/PostDOIssuance")]
        public async Task<IActionResult> PostDOIssuance([FromBody] PostDOCreationDto model)
        {
            var userId = _userService.GetUserId();
            var compId = _userService.GetUserCompanyId();

            using var db = new CyrivelDataEntities();

            // Get Delivery Order by provided refNo.
            var delivery = db.a_delivery_order.FirstOrDefault(s => s.DeliveryRefNo == model.RefNo);
            if (delivery == null)
            {
                BadRequestResponse response1 = new BadRequestResponse("", "Delivery Order not found");
                return BadRequest(response1);
            }

            // Post Issuance
            ApsLmsCaller _caller = new();
            JsonSimpleResponse res = await _caller.PostDOIssuance(compId, userId, delivery.DeliveryOrderId);
            if (res.success)
            {
                OkResponse response2 = new OkResponse(delivery.DeliveryRefNo, "Post DO Issuance to LMS successfully.", res);
                return Ok(response2);
            }
            else
            {
                BadRequestResponse response3 = new BadRequestResponse(delivery.DeliveryRefNo, "Post DO Issuance to LMS failed.", res);
                return BadRequest(response3);
            }
        }


        /// <summary>
        /// Register vehicle to the order(s) by providing valid refNo(s).
        /// </summary>
        [ApiKeyAuthorize]
        [HttpPost("RegisterVehicle")]
        public async Task<IActionResult> RegisterVehicle([FromBody] ApsRegisterVehicleJson request)
        {
            var userId = _userService.GetUserId();
            var username = _userService.GetUsername();
            var compId = _userService.GetUserCompanyId();
            var logger = new LogHelper
            {
                Controller = nameof(DeliveryOrderController),
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = nameof(RegisterVehicle)
            };

            var requestData = new
            {
                RemoteIpAddress = HttpContext.Connection.RemoteIpAddress?.ToString(),
                HttpContext.Request.Method,
                HttpContext.Request.Path,
                HttpContext.Request.QueryString,
                Headers = HttpContext.Request.Headers.ToDictionary(h => h.Key, h => IsSensitiveHeader(h.Key) ? "***" : h.Value.ToString()),
                RequestBody = request
            };

            var serilog = SerilogHelper.CreateLogContext(
                requestType: "Incoming",
                requestBy: username,
                username: username,
                requestMessage: requestData
            );

            // The vehicle number serves as the reference in every response and log for this
            // action; most messages log it under the RefNo1 key.
            var vehicleNo = request.VehicleNo;
            
            try
            {
                serilog.ForContext("RequestMessage", requestData, destructureObjects: true)
                    .Information("[Incoming] POST Vehicle Registration Request From APS LMS, RefNo: {RefNo1}", vehicleNo);

                using var db = new CyrivelDataEntities();
                using var conn = db.Database.Connection;

                // Validate DORefNo and TagEPC.
                if (!request.DORefNo.Any())
                {
                    // Errors are collected in ModelState instead of returning early, so a single
                    // 400 lists every problem. An empty list and a list containing blank entries
                    // produce different messages.
                    ModelState.AddModelError("DORefNo", "DORefNo is empty.");
                }
                else if (request.DORefNo.Exists(string.IsNullOrWhiteSpace))
                {
                    ModelState.AddModelError("DORefNo", "One or more DORefNo values are empty");
                }

                // TagEPC is checked independently of DORefNo, so both keys can carry errors in the
                // same response.
                if (!request.TagEPC.Any())
                {
                    ModelState.AddModelError("TagEPC", "TagEPC is empty.");
                }
                else if (request.TagEPC.Exists(string.IsNullOrWhiteSpace))
                {
                    ModelState.AddModelError("TagEPC", "One or more TagEPC values is empty.");
                }

                // Validate Status.
                switch (request.Status)
                {
                    // The switch on the string is case-sensitive, so "new" or a null Status falls
                    // to the default branch and is rejected.
                    case "New":
                    case "Edit":
                        break;
                    default:
                        ModelState.AddModelError("Status", "Invalid Status. Allowed values are: New, Edit.");
                        break;
                }

                // Only an Edit requires OldVehicleNo, and a New request may leave it empty.
                if (request.Status == "Edit" && string.IsNullOrWhiteSpace(request.OldVehicleNo))
                {
                    ModelState.AddModelError("OldVehicleNo", "OldVehicleNo is empty.");
                }

                // The first gate rejects badly shaped input before any database query.
                // ValidationProblemDetails groups the messages by key, for example DORefNo, TagEPC
                // and Status each with their own list.
                if (!ModelState.IsValid)
                {
                    var modelStateValidationProblemDetails = new ValidationProblemDetails(ModelState);
                    var badRequestResponse1 = new BadRequestResponse(vehicleNo, "One or more validation errors occurred.", modelStateValidationProblemDetails.Errors);
                    serilog.ForContext("Response", badRequestResponse1, destructureObjects: true)
                        .Error("[Incoming] POST Vehicle Registration Response To APS LMS, RefNo: {RefNo1}", vehicleNo);
                    return BadRequest(badRequestResponse1);
                }

                // Check DORefNo(s) if available in the system.
                IEnumerable<a_delivery_order> dos = await conn.QueryAsync<a_delivery_order>("SELECT * FROM a_delivery_order WHERE DeliveryRefNo IN @DeliveryRefNoList;", new { DeliveryRefNoList = request.DORefNo.ToArray() });
                List<a_delivery_order> deliveryOrders = dos.ToList();
                // Each requested reference is matched against the fetched rows. A reference that
                // appears twice in the request and is missing adds its error twice.
                foreach (string refNo in request.DORefNo)
                {
                    a_delivery_order deliveryOrder = deliveryOrders.Find(s => s.DeliveryRefNo == refNo);
                    if (deliveryOrder == null)
                    {
                        ModelState.AddModelError("DORefNo", "Delivery Order (" + refNo + ") not found.");
                    }
                    else if (deliveryOrder.IsCancelled)
                    {
                        ModelState.AddModelError("DORefNo", "Delivery Order (" + refNo + ") has been cancelled.");
                    }
                }

                // The second gate means one missing or cancelled order rejects the whole request,
                // so nothing is registered for the other orders.
                if (!ModelState.IsValid)
                {
                    var modelStateValidationProblemDetails = new ValidationProblemDetails(ModelState);
                    var badRequestResponse2 = new BadRequestResponse(vehicleNo, "One or more validation errors occurred.", modelStateValidationProblemDetails.Errors);
                    serilog.ForContext("Response", badRequestResponse2, destructureObjects: true)
                        .Error("[Incoming] POST Vehicle Registration Response To APS LMS, RefNo: {RefNo1}", vehicleNo);
                    return BadRequest(badRequestResponse2);
                }

                // The value the service returns is sent back inside the OK response.
                var vehicle = await _deliveryOrderService.RegisterVehicleAsync(compId, userId, request, logger);

                var successResponse = new OkResponse(vehicleNo, "Vehicle registered successfully.", vehicle);
                serilog.ForContext("Response", successResponse, destructureObjects: true)
                    .Information("[Incoming] POST Vehicle Registration Response To APS LMS, RefNo: {RefNo1}", vehicleNo);
                return Ok(successResponse);
            }
            catch (Exception ex)
            {
                var errorResponse = new InternalServerErrorResponse(vehicleNo, "Vehicle Registration hit an exception error! Please contact the administrator.");
                serilog.ForContext("Response", errorResponse, destructureObjects: true)
                    .Error(ex, "[Incoming] POST Vehicle Registration hit an exception error, VehicleNo: {VehicleNo}", vehicleNo);
                return StatusCode(StatusCodes.Status500InternalServerError, errorResponse);
            }
        }


        /// <summary>
        /// Get delivery order by delivery order id.
        /// </summary>
        [ApiKeyAuthorize]
        [HttpGet("GetById/{id}")]
        public async Task<IActionResult> GetOrderById(long id)
        {
            // The order is returned as loaded. A miss gives a bare 404 with no body.
            var deliveryOrder = await DeliveryOrderService.GetDeliveryOrderByDeliveryOrderIdAsync(id, false);
            if (deliveryOrder == null)
            {
                return NotFound();
            }

            return Ok(deliveryOrder);
        }


        /// <summary>
        /// Get delivery order by delivery order ref no.
        /// </summary>
        [ApiKeyAuthorize]
        [HttpGet("GetByRefNo/{refNo}")]
        public async Task<IActionResult> GetOrderByRefNo(string refNo)
        {
            // Same as GetOrderById but matched by reference number; a miss gives a bare 404.
            var deliveryOrder = await DeliveryOrderService.GetDeliveryOrderByRefNoAsync(refNo, false);
            if (deliveryOrder == null)
            {
                return NotFound();
            }

            return Ok(deliveryOrder);
        }
    }
}
