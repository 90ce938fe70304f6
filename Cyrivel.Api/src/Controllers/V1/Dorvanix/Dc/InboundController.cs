/*
 * Receives warehouse receiving confirmations on two POST endpoints, one keyed by ExternPOKey and
 * one by ExternRDOKey, and passes each payload to a DCApi update call together with the caller's
 * company and user IDs. Both actions follow the same sequence: read the caller's identity from
 * IUserService, build a LogHelper, log the masked request, await the update, log the response,
 * then map any failed detail entry to HTTP 400. Both log steps run only when the caller's company
 * has EnableDebugMode set. IsSensitiveHeader hides credential-like headers before they reach the
 * log.
 */
#region

using Cyrivel.Api.Middleware;
using Cyrivel.Api.Services;
using Cyrivel.Core.V1.Logics.Integration.DORVANIX;
using Cyrivel.Core.V2.Helpers;
using JsonDataClass;
using JsonDataClass.Dorvanix.DC;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using Serilog;
using Swashbuckle.AspNetCore.Annotations;
using System;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;

#endregion

namespace Cyrivel.Api.Controllers.V1.Dorvanix.Dc
{
    /// <summary>
    /// Routes resolve under api/v1/Dorvanix/Dc/Inbound and the controller is hidden from the
    /// generated API description, so these endpoints never appear in the Swagger document.
    /// </summary>
    [ApiController]
    [Route("api/v1/Dorvanix/Dc/[controller]")]
    [ApiExplorerSettings(IgnoreApi = true)]
    public class InboundController : ControllerBase
    {
        /// <summary>
        /// Set once per controller instance. Both actions read the user ID, username, company ID
        /// and company settings from this service.
        /// </summary>
        private readonly IUserService _userService;

        public InboundController(IUserService userService)
        {
            _userService = userService;
        }

        /// <summary>
        /// Decides whether a header value is written to the log as "***". Authorization and Cookie
        /// must match the whole name. Any name that contains "key" or "token" also matches, so
        /// "X-Api-Key" is masked while "Content-Type" is logged as sent. Every comparison ignores
        /// case.
        /// </summary>
        private static bool IsSensitiveHeader(string name)
        {
            return name.Equals("Authorization", StringComparison.OrdinalIgnoreCase)
                   || name.Equals("Cookie", StringComparison.OrdinalIgnoreCase)
                   || name.IndexOf("key", StringComparison.OrdinalIgnoreCase) >= 0
                   || name.IndexOf("token", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        ///     PELBENEX - DC
        ///     To receive DC order shipment confirmation from warehouse
        /// </summary>
        /// <returns></returns>
        [ApiKeyAuthorize]
        [SwaggerOperation(Summary = "Inbound - GRN")]
        [Route("Receiving")]
        [HttpPost]
        public async Task<JsonResult> Receiving(DorvanixDcInboundJson record)
        {
            // Because the class is marked [ApiController], record is bound from the JSON body, and
            // an invalid model state returns 400 before this line runs. clientCompanyId and userId
            // scope the DCApi update, while username goes into the LogHelper and the Serilog
            // properties.
            var userId = _userService.GetUserId();
            var username = _userService.GetUsername();
            var clientCompanyId = _userService.GetUserCompanyId();

            // Passed into UpdateDCReceiving along with the record. Action names this endpoint so
            // the two actions can be told apart.
            var logHelper = new LogHelper
            {
                Controller = "PELBENEX_DC API",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "Receiving"
            };

            // Get enableDebugMode setting
            var enableDebugMode = _userService.GetUserCompany().EnableDebugMode;

            // RequestType, RequestBy and RefNo1 are attached to both the request entry and the
            // response entry, so the two can be paired by ExternPOKey.
            var requestType = "Incoming";
            var requestBy = username;
            var refNo1 = record.ExternPOKey;
            // Snapshot of the request for the log. Headers are copied into a new dictionary with
            // sensitive values masked. A header with several values becomes one comma-joined
            // string through StringValues.ToString(). Body holds the bound record.
            var requestMessage = new
            {
                RemoteIpAddress = HttpContext.Connection.RemoteIpAddress?.ToString(),
                Method = HttpContext.Request.Method,
                Path = HttpContext.Request.Path,
                Query = HttpContext.Request.QueryString,
                Headers = HttpContext.Request.Headers.ToDictionary(h => h.Key, h => IsSensitiveHeader(h.Key) ? "***" : h.Value.ToString()),
                Body = record
            };

            // The request is logged before processing, so it is already recorded if the update
            // call throws.
            if (enableDebugMode)
            {
                // Passing true to ForContext makes Serilog destructure requestMessage into
                // structured properties instead of storing its ToString text.
                Log.ForContext("RequestType", requestType)
                    .ForContext("RequestBy", requestBy)
                    .ForContext("RequestUser", username)
                    .ForContext("RequestMessage", requestMessage, true)
                    .Information("[Incoming] POST Receiving Request From DC, ExternPOKey: {RefNo1}", refNo1);
            }

            var oApi = new DCApi();
            // The awaited result carries a responseDetail list whose entries each have a Success
            // flag. Only those flags decide the log level and the status code below.
            var response = await oApi.UpdateDCReceiving(clientCompanyId, userId, record, logHelper);

            if (enableDebugMode)
            {
                // One entry with Success false is enough to log the response at Error level. An
                // empty list counts as success and logs at Information.
                if (response.responseDetail.Exists(s => !s.Success))
                    Log.ForContext("RequestType", requestType)
                        .ForContext("RequestBy", requestBy)
                        .ForContext("RequestUser", username)
                        .ForContext("RequestMessage", requestMessage, true)
                        .ForContext("Response", response, true)
                        .Error("[Incoming] POST Receiving Response To DC, ExternPOKey: {RefNo1}", refNo1);
                else
                    Log.ForContext("RequestType", requestType)
                        .ForContext("RequestBy", requestBy)
                        .ForContext("RequestUser", username)
                        .ForContext("RequestMessage", requestMessage, true)
                        .ForContext("Response", response, true)
                        .Information("[Incoming] POST Receiving Response To DC, ExternPOKey: {RefNo1}", refNo1);
            }

            // When one of the processed record failed to import, return status code = BAD_REQUEST
            if (response.responseDetail.Exists(s => !s.Success))
                Response.StatusCode = 400;

            // This JsonResult sets no StatusCode of its own, so a 400 assigned to Response above
            // stays in effect. Otherwise the default 200 is returned.
            return new JsonResult(response);
        }

        /// <summary>
        ///     PELBENEX - DC
        ///     To receive DC order shipment confirmation from warehouse
        /// </summary>
        /// <returns></returns>
        [ApiKeyAuthorize]
        [SwaggerOperation(Summary = "Inbound - Transfer Receiving")]
        [Route("RDOReceiving")]
        [HttpPost]
        public async Task<JsonResult> RDOReceiving(DorvanixDcInboundJson record)
        {
            // Same flow as Receiving, except that the log reference comes from ExternRDOKey and
            // the record goes to UpdateDCTransferReceiving.
            var userId = _userService.GetUserId();
            var username = _userService.GetUsername();
            var clientCompanyId = _userService.GetUserCompanyId();

            var logHelper = new LogHelper
            {
                Controller = "PELBENEX_DC API",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "RDOReceiving"
            };

            // Get enableDebugMode setting
            var enableDebugMode = _userService.GetUserCompany().EnableDebugMode;

            var requestType = "Incoming";
            var requestBy = username;
            // Reference used to pair this endpoint's request and response log entries.
            var refNo1 = record.ExternRDOKey;
            var requestMessage = new
            {
                RemoteIpAddress = HttpContext.Connection.RemoteIpAddress?.ToString(),
                Method = HttpContext.Request.Method,
                Path = HttpContext.Request.Path,
                Query = HttpContext.Request.QueryString,
                Headers = HttpContext.Request.Headers.ToDictionary(h => h.Key, h => IsSensitiveHeader(h.Key) ? "***" : h.Value.ToString()),
                Body = record
            };

            if (enableDebugMode)
            {
                Log.ForContext("RequestType", requestType)
                    .ForContext("RequestBy", requestBy)
                    .ForContext("RequestUser", username)
                    .ForContext("RequestMessage", requestMessage, true)
                    .Information("[Incoming] POST RDOReceiving Request From DC, ExternRDOKey: {RefNo1}", refNo1);
            }

            var oApi = new DCApi();
            // Same record type as Receiving, but handled by the transfer-receiving update.
            var response = await oApi.UpdateDCTransferReceiving(clientCompanyId, userId, record, logHelper);

            if (enableDebugMode)
            {
                // Error level when any detail entry failed, Information when none did or the list
                // is empty.
                if (response.responseDetail.Exists(s => !s.Success))
                    Log.ForContext("RequestType", requestType)
                        .ForContext("RequestBy", requestBy)
                        .ForContext("RequestUser", username)
                        .ForContext("RequestMessage", requestMessage, true)
                        .ForContext("Response", response, true)
                        .Error("[Incoming] POST RDOReceiving Response To DC, ExternRDOKey: {RefNo1}", refNo1);
                else
                    Log.ForContext("RequestType", requestType)
                        .ForContext("RequestBy", requestBy)
                        .ForContext("RequestUser", username)
                        .ForContext("RequestMessage", requestMessage, true)
                        .ForContext("Response", response, true)
                        .Information("[Incoming] POST RDOReceiving Response To DC, ExternRDOKey: {RefNo1}", refNo1);
            }

            // When one of the processed record failed to import, return status code = BAD_REQUEST
            if (response.responseDetail.Exists(s => !s.Success))
                Response.StatusCode = 400;

            // Status is 400 if any detail entry failed, else 200. In both cases the full response
            // is the body.
            return new JsonResult(response);
        }
    }
}
