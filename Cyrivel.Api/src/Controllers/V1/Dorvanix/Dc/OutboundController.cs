/*
 * Accepts an issuance payload from the DC on one POST endpoint and passes it, with the caller's
 * company and user IDs, to DCApi.UpdateDCIssuance. Identity and the company's EnableDebugMode flag
 * come from IUserService. When the flag is set, the request is logged before the call and the
 * response after it, with credential-like headers masked by IsSensitiveHeader. If any detail entry
 * is unsuccessful the HTTP status becomes 400, and the body still carries the full response.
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
    /// Routes resolve under api/v1/Dorvanix/Dc/Outbound and are excluded from the Swagger document.
    /// </summary>
    [ApiController]
    [Route("api/v1/Dorvanix/Dc/[controller]")]
    [ApiExplorerSettings(IgnoreApi = true)]
    public class OutboundController : ControllerBase
    {
        private readonly IUserService _userService;

        public OutboundController(IUserService userService)
        {
            _userService = userService;
        }

        /// <summary>
        /// Masks Authorization and Cookie by exact name, plus any header whose name contains "key"
        /// or "token". For example, "X-Auth-Token" is masked. Every comparison ignores case.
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
        ///     To send prepared order shipment to DC using issuance doc type, required field: ExternPOKey
        /// </summary>
        /// <returns></returns>
        [ApiKeyAuthorize]
        [SwaggerOperation(Summary = "Outbound - Issuance")]
        [Route("Issuance")]
        [HttpPost]
        public async Task<JsonResult> Issuance(DorvanixDcOutboundJson record)
        {
            // The record arrives already bound from the JSON body. Under [ApiController], an
            // invalid model returns 400 before this runs.
            var userId = _userService.GetUserId();
            var username = _userService.GetUsername();
            var clientCompanyId = _userService.GetUserCompanyId();

            var logHelper = new LogHelper
            {
                Controller = "PELBENEX_DC API",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "Issuance"
            };

            // Get enableDebugMode setting
            var enableDebugMode = _userService.GetUserCompany().EnableDebugMode;

            var requestType = "Incoming";
            var requestBy = username;
            // ExternPOKey is the reference that links the request and response log entries for
            // this call.
            var refNo1 = record.ExternPOKey;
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
                    .Information("[Incoming] POST Issuance Request From DC, ExternPOKey: {RefNo1}", refNo1);
            }

            var oApi = new DCApi();
            // The LogHelper goes along with the record. The returned responseDetail entries each
            // hold a Success flag that decides the log level and the status code.
            var response = await oApi.UpdateDCIssuance(clientCompanyId, userId, record, logHelper);

            if (enableDebugMode)
            {
                // One unsuccessful entry logs the response at Error level. An empty list logs at
                // Information.
                if (response.responseDetail.Exists(s => !s.Success))
                    Log.ForContext("RequestType", requestType)
                        .ForContext("RequestBy", requestBy)
                        .ForContext("RequestUser", username)
                        .ForContext("RequestMessage", requestMessage, true)
                        .ForContext("Response", response, true)
                        .Error("[Incoming] POST Issuance Response To DC, ExternPOKey: {RefNo1}", refNo1);
                else
                    Log.ForContext("RequestType", requestType)
                        .ForContext("RequestBy", requestBy)
                        .ForContext("RequestUser", username)
                        .ForContext("RequestMessage", requestMessage, true)
                        .ForContext("Response", response, true)
                        .Information("[Incoming] POST Issuance Response To DC, ExternPOKey: {RefNo1}", refNo1);
            }

            // When one of the processed record failed to import, return status code = BAD_REQUEST
            if (response.responseDetail.Exists(s => !s.Success))
                Response.StatusCode = 400;

            // The JsonResult carries no status of its own, so the 400 set on Response above is
            // kept. Otherwise the default 200 is returned.
            return new JsonResult(response);
        }
    }
}
