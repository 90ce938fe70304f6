/*
 * Receives contract documents posted by SAP and turns each one into a work order through
 * SAPApi.CreateWorkOrder, using the same request-log-reply flow as the Dorvanix data endpoints.
 * Headers are masked into a request snapshot, and the request and response go to Serilog only when
 * the company's debug mode is on. The reply is 400 when any response detail failed, otherwise 200,
 * with the full response as the body either way.
 */
using Cyrivel.Api.Middleware;
using Cyrivel.Api.Services;
using Cyrivel.Core.V1.Logics.Integration.DORVANIX;
using JsonDataClass.Dorvanix.SAP;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Primitives;
using Serilog;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Cyrivel.Api.Controllers.V1.Dorvanix.SAP
{
    //Contains integration methods for API able to be accessed from DORVANIX end

    /// <summary>
    /// Controls the Contract interactions that sent from the SAP system.
    /// </summary>
    [Route("api/v1/dorvanix/sap/[controller]")]
    [ApiController]
    public class ContractController : ControllerBase
    {
        private readonly IUserService _userService;
        /// <summary>
        /// Shared SAP integration logic that performs the contract-to-work-order creation.
        /// </summary>
        private readonly SAPApi _sAPApi;

        public ContractController(IUserService userService, SAPApi sAPApi)
        {
            _userService = userService;
            _sAPApi = sAPApi;
        }

        /// <summary>
        /// Returns "***" for Authorization and Cookie, and for any header name containing "key" or
        /// "token", ignoring case. Other headers are returned as their comma-joined text.
        /// </summary>
        private static string MaskHeaderValue(string key, StringValues value)
        {
            if (key.Equals("Authorization", StringComparison.OrdinalIgnoreCase)
                || key.Equals("Cookie", StringComparison.OrdinalIgnoreCase)
                || key.IndexOf("key", StringComparison.OrdinalIgnoreCase) >= 0
                || key.IndexOf("token", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "***";
            }

            return value.ToString();
        }

        /// <summary>
        /// <para>[POST] Used to log and integrate the contract received from SAP to Cyrivel EE.</para>
        /// <para>Each contract document must have complete 5001-5010 reference number from SAP.</para>
        /// </summary>
        [ApiKeyAuthorize]
        [HttpPost]
        public async Task<IActionResult> Post([FromBody] DorvanixContractJson data)
        {
            var companyId = _userService.GetUserCompanyId();
            var userId = _userService.GetUserId();

            var username = _userService.GetUsername();

            // GetUserCompany is dereferenced directly, so the caller must resolve to a company.
            var enableDebugMode = _userService.GetUserCompany().EnableDebugMode;

            const string requestType = "Incoming";
            var requestBy = username;

            // OrderId and ContractReferenceNumber tag every log line for this request.
            var refNo1 = data.OrderId;
            var refNo2 = data.ContractReferenceNumber;

            // The posted contract body is part of the snapshot, so the whole payload is logged in
            // debug mode.
            var requestMessage = new
            {
                RemoteIpAddress = HttpContext.Connection.RemoteIpAddress?.ToString(),
                HttpContext.Request.Method,
                HttpContext.Request.Path,
                HttpContext.Request.QueryString,
                Headers = HttpContext.Request.Headers.ToDictionary(h => h.Key, h => MaskHeaderValue(h.Key, h.Value)),

                //Core Request Body here
                RequestBody = data
            };

            if (enableDebugMode)
            {
                Log.ForContext("RequestType", requestType)
                .ForContext("RequestBy", requestBy)
                .ForContext("RequestUser", username)
                .ForContext("RequestMessage", requestMessage, true)
                .Information("[Incoming] POST Contract Request From SAP, OrderId: {RefNo1}, ContractRef: {RefNo2}", refNo1, refNo2);
            }

            // The caller's company and user scope the work order created from the contract.
            var resp = await _sAPApi.CreateWorkOrder(companyId, userId, data);

            if (enableDebugMode)
            {
                // Exists scans responseDetail: one failed detail switches the log level to Error.
                // An empty list counts as success.
                if (resp.responseDetail.Exists(s => s.Success == false))
                {
                    Log.ForContext("RequestType", requestType)
                    .ForContext("RequestBy", requestBy)
                    .ForContext("RequestUser", username)
                    .ForContext("RequestMessage", requestMessage, true)
                    .ForContext("Response", resp, destructureObjects: true)
                    .Error("[Incoming] POST Contract Response To SAP, OrderId: {RefNo1}, ContractRef: {RefNo2}", refNo1, refNo2);
                }
                else
                {
                    Log.ForContext("RequestType", requestType)
                    .ForContext("RequestBy", requestBy)
                    .ForContext("RequestUser", username)
                    .ForContext("RequestMessage", requestMessage, true)
                    .ForContext("Response", resp, destructureObjects: true)
                    .Information("[Incoming] POST Contract Response To SAP, OrderId: {RefNo1}, ContractRef: {RefNo2}", refNo1, refNo2);
                }
            }

            // The same rule decides the HTTP status: one failed detail gives 400, otherwise 200.
            if (resp.responseDetail.Exists(s => s.Success == false))
            {
                return BadRequest(resp);
            }

            return Ok(resp);
        }
    }
}
