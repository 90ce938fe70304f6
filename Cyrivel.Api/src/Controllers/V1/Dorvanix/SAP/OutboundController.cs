/*
 * Accepts two POST calls that the log text attributes to SAP. One carries STO/RPO/DO orders and
 * the other a DO update, and each is forwarded to SAPApi with the caller's company and user ids.
 * Each action builds a request snapshot with sensitive headers masked, and logs the request and
 * the response only when the company's EnableDebugMode is set. It returns 400 when any response
 * entry failed and 200 otherwise. The class is excluded from API explorer output, so generated API
 * descriptions omit it, though its routes still respond.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Cyrivel.Api.Middleware;
using Cyrivel.Api.Services;
using Cyrivel.Core.V1.Logics.Integration.DORVANIX;
using JsonDataClass.Dorvanix.SAP;
using JsonDataClass;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Primitives;
using Serilog;

namespace Cyrivel.Api.Controllers.V1.Dorvanix.SAP
{
    /// <summary>
    /// The routes resolve to api/v1/dorvanix/sap/Outbound/PostSTORPODO and
    /// api/v1/dorvanix/sap/Outbound/PostDOUpdate.
    /// </summary>
    [Route("api/v1/dorvanix/sap/[controller]")]
    [ApiController]
    [ApiExplorerSettings(IgnoreApi = true)]
    public class OutboundController : ControllerBase
    {
        /// <summary>
        /// Supplies company, user and debug settings for the current caller.
        /// </summary>
        readonly IUserService _userService;
        /// <summary>
        /// Performs the order creation and DO update; its response drives the logging level and the
        /// status code.
        /// </summary>
        readonly SAPApi _sAPApi;

        /// <summary>
        /// Both dependencies come from dependency injection; no other state is held.
        /// </summary>
        public OutboundController(
            IUserService userService,
            SAPApi sAPApi)
        {
            _userService = userService;
            _sAPApi = sAPApi;
        }

        /// <summary>
        /// Applies the same masking rules as the inbound controller. Because the two copies are
        /// separate, a header name added to one should be added to the other as well, or the two
        /// logs will differ.
        /// </summary>
        static string MaskHeader(string key, StringValues value)
        {
            if (key.Equals("Authorization", StringComparison.OrdinalIgnoreCase)
                || key.Equals("Cookie", StringComparison.OrdinalIgnoreCase)
                || key.IndexOf("key", StringComparison.OrdinalIgnoreCase) >= 0
                || key.IndexOf("token", StringComparison.OrdinalIgnoreCase) >= 0)
                return "***";
            // Multiple values for one header are joined into a single comma-separated string.
            return value.ToString();
        }

        [ApiKeyAuthorize]
        [Route("PostSTORPODO")]
        [HttpPost]
        public async Task<IActionResult> PostSTORPODO([FromBody] DorvanixOutboundOrderJson data)
        {
            // Company and user ids scope the SAPApi call; username only labels log entries.
            int companyId = _userService.GetUserCompanyId();
            int userId = _userService.GetUserId();
            string username = _userService.GetUsername();
            // This flag alone decides whether either log entry is written.
            bool enableDebugMode = _userService.GetUserCompany().EnableDebugMode;

            // Declare logging parameters
            string requestType = "Incoming";
            string requestBy = username;
            // Order number and order type fill RefNo1 and RefNo2 in both log templates.
            string refNo1 = data.OrderNumber;
            string refNo2 = data.OrderType;
            // Built on every call regardless of debug mode; the body is logged unmasked.
            var requestMessage = new
            {
                RequestIP = HttpContext.Connection.RemoteIpAddress?.ToString(),
                HttpContext.Request.Method,
                Path = HttpContext.Request.Path,
                QueryString = HttpContext.Request.QueryString,
                Headers = HttpContext.Request.Headers.ToDictionary(h => h.Key, h => MaskHeader(h.Key, h.Value)),
                Body = data
            };

            // Logging
            if (enableDebugMode)
                Log.ForContext("RequestType", requestType)
                .ForContext("RequestBy", requestBy)
                .ForContext("RequestUser", username)
                .ForContext("RequestMessage", requestMessage, true)
                .Information("[Incoming] POST STO/RPO/DO Request From SAP, Order Number: {RefNo1}, Order Type: {RefNo2}", refNo1, refNo2);

            // CreateOutboundOrder takes company id, user id, then payload.
            JsonDetailedResponse retval = await _sAPApi.CreateOutboundOrder(companyId, userId, data);

            // Logging
            if (enableDebugMode)
            {
                // One failed entry is enough for Error level.
                if (retval.responseDetail.Exists(s => !s.Success))
                    Log.ForContext("RequestType", requestType)
                    .ForContext("RequestBy", requestBy)
                    .ForContext("RequestUser", username)
                    .ForContext("RequestMessage", requestMessage, true)
                    .ForContext("Response", retval, true)
                    .Error("[Incoming] POST STO/RPO/DO Response To SAP, Order Number: {RefNo1}, Order Type: {RefNo2}", refNo1, refNo2);
                else
                    Log.ForContext("RequestType", requestType)
                    .ForContext("RequestBy", requestBy)
                    .ForContext("RequestUser", username)
                    .ForContext("RequestMessage", requestMessage, true)
                    .ForContext("Response", retval, true)
                    .Information("[Incoming] POST STO/RPO/DO Response To SAP, Order Number: {RefNo1}, Order Type: {RefNo2}", refNo1, refNo2);
            }

            // Any entry with Success false returns 400 with the full response; an empty or
            // all-success list returns 200.
            if (retval.responseDetail.Exists(s => !s.Success))
                return BadRequest(retval);
            else
                return Ok(retval);
        }

        [ApiKeyAuthorize]
        [Route("PostDOUpdate")]
        [HttpPost]
        public async Task<IActionResult> PostDOUpdate([FromBody] DorvanixDOUpdateJson data)
        {
            int companyId = _userService.GetUserCompanyId();
            int userId = _userService.GetUserId();
            string username = _userService.GetUsername();
            bool enableDebugMode = _userService.GetUserCompany().EnableDebugMode;

            // Declare logging parameters
            string requestType = "Incoming";
            string requestBy = username;
            // The DO update is keyed in the logs by order number and order type, as in
            // PostSTORPODO.
            string refNo1 = data.OrderNumber;
            string refNo2 = data.OrderType;
            var requestMessage = new
            {
                RequestIP = HttpContext.Connection.RemoteIpAddress?.ToString(),
                HttpContext.Request.Method,
                Path = HttpContext.Request.Path,
                QueryString = HttpContext.Request.QueryString,
                Headers = HttpContext.Request.Headers.ToDictionary(h => h.Key, h => MaskHeader(h.Key, h.Value)),
                Body = data
            };

            // Logging
            if (enableDebugMode)
                Log.ForContext("RequestType", requestType)
                .ForContext("RequestBy", requestBy)
                .ForContext("RequestUser", username)
                .ForContext("RequestMessage", requestMessage, true)
                .Information("[Incoming] POST DO Update Request From SAP, Order Number: {RefNo1}, Order Type: {RefNo2}", refNo1, refNo2);

            // UpdateDO follows the same argument order and result handling as CreateOutboundOrder.
            JsonDetailedResponse retval = await _sAPApi.UpdateDO(companyId, userId, data);

            // Logging
            if (enableDebugMode)
            {
                // Log level follows the same rule: Error if any entry failed.
                if (retval.responseDetail.Exists(s => !s.Success))
                    Log.ForContext("RequestType", requestType)
                    .ForContext("RequestBy", requestBy)
                    .ForContext("RequestUser", username)
                    .ForContext("RequestMessage", requestMessage, true)
                    .ForContext("Response", retval, true)
                    .Error("[Incoming] POST DO Update Response To SAP, Order Number: {RefNo1}, Order Type: {RefNo2}", refNo1, refNo2);
                else
                    Log.ForContext("RequestType", requestType)
                    .ForContext("RequestBy", requestBy)
                    .ForContext("RequestUser", username)
                    .ForContext("RequestMessage", requestMessage, true)
                    .ForContext("Response", retval, true)
                    .Information("[Incoming] POST DO Update Response To SAP, Order Number: {RefNo1}, Order Type: {RefNo2}", refNo1, refNo2);
            }

            // Any failed entry gives 400, otherwise 200.
            if (retval.responseDetail.Exists(s => !s.Success))
                return BadRequest(retval);
            else
                return Ok(retval);
        }
    }
}
