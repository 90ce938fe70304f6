/*
 * Exposes four authenticated POST endpoints that forward order, receiving, delivery and adjustment
 * events to a LannedorMonitorErpApi client. Each action reads the caller's user id, company id and
 * username from IUserService, builds a LogHelper, creates a fresh API client scoped to that
 * company and user, and calls one client method. The client's result, read through its success and
 * message members, becomes either a 200 OkResponse or a 400 BadRequestResponse. The receiving and
 * delivery actions first turn a reference number into a database id and return 400 when no row
 * matches. Only SyncOrders writes Serilog entries and turns exceptions into a 500.
 */
using Cyrivel.Api.Middleware;
using Cyrivel.Api.Models;
using Cyrivel.Api.Services;
using Cyrivel.Core.Helpers;
using Cyrivel.Core.V1.Logics.Integration.Lannedor;
using Cyrivel.Data.Model;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Serilog;
using System;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Threading.Tasks;
using Swashbuckle.AspNetCore.Swagger;

namespace Cyrivel.Api.Controllers.V1.Lannedor
{
    [ApiController]
    [ApiExplorerSettings(IgnoreApi = true)]
    [Route("api/v1/lannedor/[controller]")]
    public class SyncController : ControllerBase
    {
        private readonly IUserService _userService;

        public SyncController(IUserService userService)
        {
            _userService = userService;
        }

        /// <summary>
        /// Decides which header values are masked in the request log: Authorization and Cookie
        /// match exactly, ignoring case, and any name containing "key" in any case also matches.
        /// For example, X-Api-Key is masked, while Accept and Content-Type are logged as sent.
        /// </summary>
        private static bool IsSensitiveHeader(string name)
        {
            return name.Equals("Authorization", StringComparison.OrdinalIgnoreCase)
                   || name.Equals("Cookie", StringComparison.OrdinalIgnoreCase)
                   || name.IndexOf("key", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        [ApiKeyOrTokenAuthorize]
        [HttpPost("sync-orders")]
        public async Task<IActionResult> SyncOrders([FromHeader] SyncOrdersRequestDto request)
        {
            #region "Logging Purposes"

            var userId = _userService.GetUserId();
            var username = _userService.GetUsername();
            var companyId = _userService.GetUserCompanyId();

            // This LogHelper goes to the API client; it is separate from the Serilog entries
            // written below.
            var Logger = new LogHelper
            {
                Controller = "SyncController",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "SyncOrders"
            };

            var requestType = "Incoming";
            var requestBy = username;
            // Built once and attached to every log entry for this request. Headers with several
            // values become one comma-joined string, and sensitive ones are replaced by "***".
            var requestMessage = new
            {
                IpAddress = HttpContext.Connection.RemoteIpAddress?.ToString(),
                Method = HttpContext.Request.Method,
                Path = HttpContext.Request.Path,
                Query = HttpContext.Request.QueryString,
                Headers = HttpContext.Request.Headers.ToDictionary(h => h.Key, h => IsSensitiveHeader(h.Key) ? "***" : h.Value.ToString())
            };
            #endregion

            // Only the logging and the client call are inside the try; failures while reading the
            // user or building the log objects above are not caught here.
            try
            {
                // Passing true to ForContext destructures the anonymous object, so its fields are
                // stored as structured properties instead of a single string.
                Log.ForContext("RequestType", requestType)
                    .ForContext("RequestBy", requestBy)
                    .ForContext("RequestUser", username)
                    .ForContext("RequestMessage", requestMessage, true)
                    .Information("[Incoming] POST Sync Orders");

                var lannedorMonitorErpApi = new LannedorMonitorErpApi(companyId, userId, Logger);

                // A missing header leaves CutoffDateTime null, and it is passed to SyncOrders as
                // it is.
                var resp = await lannedorMonitorErpApi.SyncOrders(request.CutoffDateTime);

                if (resp.success)
                {
                    var response = new OkResponse(
                        message: "Sync Orders successfully"
                    );

                    Log.ForContext("RequestType", requestType)
                        .ForContext("RequestBy", requestBy)
                        .ForContext("RequestUser", username)
                        .ForContext("RequestMessage", requestMessage, true)
                        .ForContext("Response", response, true)
                        .Information($"[Incoming] POST Sync Orders");

                    return Ok(response);
                }
                else
                {
                    // On failure the client's message becomes the only error. No response entry is
                    // logged on this path, so only the incoming entry appears.
                    var response = new BadRequestResponse(
                        message: "Sync Orders failed",
                        errors: new[] { resp.message }
                    );

                    return BadRequest(response);
                }

            }
            catch (Exception ex)
            {
                var response = new InternalServerErrorResponse(
                    message: "Sync Orders hit an exception error! Please contact the administrator.",
                    errors: new[] { ex.Message }
                );

                Log.ForContext("RequestType", requestType)
                    .ForContext("RequestBy", requestBy)
                    .ForContext("RequestUser", username)
                    .ForContext("RequestMessage", requestMessage, true)
                    .ForContext("Response", response, true)
                    .Error(ex, "[Incoming] POST Sync Orders hit an exception error");

                return StatusCode(500, response);
            }

        }

        [ApiKeyOrTokenAuthorize]
        [HttpPost("post-report-arrivals")]
        public async Task<IActionResult> PostReportArrivals([FromBody] PostReceivingRequestDto request)
        {
            var userId = _userService.GetUserId();
            var companyId = _userService.GetUserCompanyId();

            var Logger = new LogHelper()
            {
                Controller = "SyncController",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "PostReportArrivals"
            };

            using CyrivelDataEntities db = new();
            
            // Turns the caller's reference number into the internal ReceivingId. If several rows
            // share a RefNo, whichever row the query returns first is used.
            var receiving = db.a_receiving.FirstOrDefault(s => s.ReceivingRefNo == request.RefNo);

            if (receiving == null)
            {
                var response = new BadRequestResponse(
                    refKey: request.RefNo,
                    message: "Receiving Order not found");

                return BadRequest(response);
            }

            var lannedorMonitorErpApi = new LannedorMonitorErpApi(companyId, userId, Logger);

            // The arrival date is the server's local clock at the moment of the request, not a
            // value supplied by the caller.
            var resp = await lannedorMonitorErpApi.PostReportArrivals(
                receivingId: receiving.ReceivingId,
                supplierDONo: request.SupplierDONo,
                arrivalDate: DateTime.Now
            );

            if (resp.success)
            {
                var response = new OkResponse(
                    refKey: request.RefNo,
                    message: "Post Report Arrivals to Monitor successfully."
                );

                return Ok(response);
            }
            else
            {
                var response = new BadRequestResponse(
                    refKey: request.RefNo,
                    message: "Post Report Arrivals to Monitor failed.",
                    errors: new[] { resp.message });

                return BadRequest(response);
            }
        }

        [ApiKeyOrTokenAuthorize]
        [HttpPost("post-report-deliveries")]
        public async Task<IActionResult> PostReportDeliveries([FromBody] PostDeliveryRequestDto request)
        {
            var userId = _userService.GetUserId();
            var companyId = _userService.GetUserCompanyId();

            var Logger = new LogHelper()
            {
                Controller = "SyncController",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "PostReportDeliveries"
            };

            using CyrivelDataEntities db = new();

            // Turns the caller's reference number into the internal DeliveryOrderId, with the same
            // first-match rule as the receiving lookup.
            var delivery = db.a_delivery_order.FirstOrDefault(s => s.DeliveryRefNo == request.RefNo);

            if (delivery == null)
            {
                var response = new BadRequestResponse(
                    refKey: request.RefNo,
                    message: "Delivery Order not found");

                return BadRequest(response);
            }

            var lannedorMonitorErpApi = new LannedorMonitorErpApi(companyId, userId, Logger);

            // Only the id is sent; all other delivery details come from the client's own handling
            // of that id.
            var resp = await lannedorMonitorErpApi.PostReportDeliveries(
                deliveryOrderId: delivery.DeliveryOrderId
            );

            if (resp.success)
            {
                var response = new OkResponse(
                    refKey: request.RefNo,
                    message: "Post Report Arrivals to Monitor successfully."
                );

                return Ok(response);
            }
            else
            {
                var response = new BadRequestResponse(
                    refKey: request.RefNo,
                    message: "Post Report Arrivals to Monitor failed.",
                    errors: new[] { resp.message }
                );

                return BadRequest(response);
            }
        }

        [ApiKeyOrTokenAuthorize]
        [HttpPost("post-adjustment")]
        public async Task<IActionResult> PostAdjustment(long id)
        {
            var userId = _userService.GetUserId();
            var companyId = _userService.GetUserCompanyId();

            var Logger = new LogHelper()
            {
                Controller = "SyncController",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "PostAdjustment"
            };

            var lannedorMonitorErpApi = new LannedorMonitorErpApi(companyId, userId, Logger);

            // The adjustment id goes straight to the unplanned-withdrawal stock movement call, and
            // its text form is returned as refKey in both outcomes.
            var resp = await lannedorMonitorErpApi.PostUnplannedWithdrawalStockMovement(
                adjustmentId: id
            );

            if (resp.success)
            {
                var response = new OkResponse(
                    refKey: id.ToString(),
                    message: "Post Unplanned Withdrawal Stock Movement to Monitor successfully."
                );

                return Ok(response);
            }
            else
            {
                var response = new BadRequestResponse(
                    refKey: id.ToString(),
                    message: "Post Unplanned Withdrawal Stock Movement to Monitor failed.",
                    errors: new[] { resp.message });

                return BadRequest(response);
            }
        }

        /// <summary>
        /// Request models are nested in the controller, so other code must name them through
        /// SyncController.
        /// </summary>
        public class SyncOrdersRequestDto
        {
            public DateTime? CutoffDateTime { get; set; }
        }

        public class PostReceivingRequestDto
        {
            /// <summary>
            /// Because of [ApiController], a missing or empty RefNo or SupplierDONo makes the
            /// framework return 400 before the action body runs.
            /// </summary>
            [Required]
            public string RefNo { get; set; }
            [Required]
            public string SupplierDONo { get; set; }
        }

        public class PostDeliveryRequestDto
        {
            /// <summary>
            /// RefNo is the only input and goes through the same automatic validation; a request
            /// without it never reaches the delivery lookup.
            /// </summary>
            [Required]
            public string RefNo { get; set; }
        }
    }
}
