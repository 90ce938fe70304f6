/*
 * Receives POST calls that the log text attributes to SAP, covering PO, ASN, order status and
 * non-RFID GI data, and passes each body to the matching SAPApi method. Every action runs the same
 * steps. It reads the caller's company id, user id, username and the company's debug flag from
 * IUserService. It builds a request snapshot whose sensitive headers MaskHeader hides, logs it
 * when debug mode is on, calls SAPApi, and logs the result. It then returns 400 or 200 depending
 * on the response details. The two injected services are the only state the actions share.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Cyrivel.Api.Middleware;
using Cyrivel.Api.Services;
using Cyrivel.Core.V1.Logics.Integration.DORVANIX;
using JsonDataClass;
using JsonDataClass.Dorvanix.SAP;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Primitives;
using Serilog;

namespace Cyrivel.Api.Controllers.V1.Dorvanix.SAP
{
    /// <summary>
    /// The [controller] token resolves to the class name without its Controller suffix, so the
    /// actions are reached at api/v1/dorvanix/sap/Inbound/PostPO, .../Inbound/PostASN and so on.
    /// </summary>
    [Route("api/v1/dorvanix/sap/[controller]")]
    [ApiController]
    public class InboundController : ControllerBase
    {
        /// <summary>
        /// Supplies the caller's company, user id, username and company settings that every action
        /// reads before doing anything else.
        /// </summary>
        readonly IUserService _userService;
        /// <summary>
        /// Performs the actual create or update for every action; the JsonDetailedResponse it
        /// returns decides both the log level and the HTTP status.
        /// </summary>
        readonly SAPApi _sAPApi;

        /// <summary>
        /// Both dependencies arrive through dependency injection; the controller keeps no other
        /// fields, so nothing is carried from one request to the next.
        /// </summary>
        public InboundController(
            IUserService userService,
            SAPApi sAPApi)
        {
            _userService = userService;
            _sAPApi = sAPApi;
        }

        /// <summary>
        /// Decides what gets logged for one request header. It returns "***" when the name equals
        /// Authorization or Cookie, or contains "key" or "token" anywhere, all compared
        /// case-insensitively. Otherwise it returns the real value. For example, X-Api-Key and
        /// x-access-token are masked while Content-Type is kept as is. A sensitive header whose
        /// name matches none of these tests is logged in clear.
        /// </summary>
        static string MaskHeader(string key, StringValues value)
        {
            if (key.Equals("Authorization", StringComparison.OrdinalIgnoreCase)
                || key.Equals("Cookie", StringComparison.OrdinalIgnoreCase)
                || key.IndexOf("key", StringComparison.OrdinalIgnoreCase) >= 0
                || key.IndexOf("token", StringComparison.OrdinalIgnoreCase) >= 0)
                return "***";
            // StringValues.ToString joins a header sent several times into one comma-separated
            // string, so the snapshot holds exactly one entry per header name.
            return value.ToString();
        }

        [ApiKeyAuthorize]
        [Route("PostPO")]
        [HttpPost]
        public async Task<IActionResult> PostPO([FromBody] DorvanixPOJson data)
        {
            // Company and user ids scope the SAPApi call, while the username only labels log
            // entries.
            int companyId = _userService.GetUserCompanyId();
            int userId = _userService.GetUserId();
            string username = _userService.GetUsername();
            // The debug flag is read once and gates both the request and the response log entries;
            // with it off, the action still runs but logs nothing.
            bool enableDebugMode = _userService.GetUserCompany().EnableDebugMode;

            // Declare logging parameters
            string requestType = "Incoming";
            string requestBy = username;
            // PO number and receiving site fill RefNo1 and RefNo2 in both message templates, so
            // the request entry and response entry for one PO can be matched in the logs.
            string refNo1 = data.PONumber;
            string refNo2 = data.ReceivingSite;
            // The snapshot is built on every call, even when debug mode is off, and the same
            // object is attached to both log entries. Passing true to ForContext makes Serilog
            // record it as structured properties rather than a string. Body is the deserialized
            // payload as received and is not masked.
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
                .Information("[Incoming] POST PO Request From SAP, PO Number: {RefNo1}, Receiving Site: {RefNo2}", refNo1, refNo2);

            // CreatePO takes the company id, then the user id, then the payload; its
            // responseDetail entries each carry a Success flag used below.
            JsonDetailedResponse retval = await _sAPApi.CreatePO(companyId, userId, data);

            // Logging
            if (enableDebugMode)
            {
                // A single entry with Success false is enough to log the whole response at Error
                // level; only a list with no failures, including an empty one, is logged at
                // Information.
                if (retval.responseDetail.Exists(s => !s.Success))
                    Log.ForContext("RequestType", requestType)
                    .ForContext("RequestBy", requestBy)
                    .ForContext("RequestUser", username)
                    .ForContext("RequestMessage", requestMessage, true)
                    .ForContext("Response", retval, true)
                    .Error("[Incoming] POST PO Response To SAP, PO Number: {RefNo1}, Receiving Site: {RefNo2}", refNo1, refNo2);
                else
                    Log.ForContext("RequestType", requestType)
                    .ForContext("RequestBy", requestBy)
                    .ForContext("RequestUser", username)
                    .ForContext("RequestMessage", requestMessage, true)
                    .ForContext("Response", retval, true)
                    .Information("[Incoming] POST PO Response To SAP, PO Number: {RefNo1}, Receiving Site: {RefNo2}", refNo1, refNo2);
            }

            // Applies the same test as the logging. One failed entry returns 400 with the full
            // response, so the caller also sees which entries succeeded. An empty responseDetail
            // list counts as success and returns 200.
            if (retval.responseDetail.Exists(s => !s.Success))
                return BadRequest(retval);
            else
                return Ok(retval);
        }

        [ApiKeyAuthorize]
        [Route("PostASN")]
        [HttpPost]
        public async Task<IActionResult> PostASN([FromBody] DorvanixASNJson data)
        {
            // Identity and debug lookups follow the same pattern as PostPO.
            int companyId = _userService.GetUserCompanyId();
            int userId = _userService.GetUserId();
            string username = _userService.GetUsername();
            bool enableDebugMode = _userService.GetUserCompany().EnableDebugMode;

            // Declare logging parameters
            string requestType = "Incoming";
            string requestBy = username;
            // ASN number is RefNo1 and PO number is RefNo2 in the ASN log templates.
            string refNo1 = data.ASNNumber;
            string refNo2 = data.PONumber;
            // Same snapshot as in PostPO, built on every call whether or not it is logged.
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
                .Information("[Incoming] POST ASN Request From SAP, ASN Number: {RefNo1}, PO Number: {RefNo2}", refNo1, refNo2);

            // Unlike the other SAPApi calls here, CreateASN takes the payload first and the
            // company and user ids after it, so keep that order when editing this call.
            JsonDetailedResponse retval = await _sAPApi.CreateASN(data, companyId, userId);

            // Logging
            if (enableDebugMode)
            {
                // Any failed entry switches the response entry to Error level.
                if (retval.responseDetail.Exists(s => !s.Success))
                    Log.ForContext("RequestType", requestType)
                    .ForContext("RequestBy", requestBy)
                    .ForContext("RequestUser", username)
                    .ForContext("RequestMessage", requestMessage, true)
                    .ForContext("Response", retval, true)
                    .Error("[Incoming] POST ASN Response To SAP, ASN Number: {RefNo1}, PO Number: {RefNo2}", refNo1, refNo2);
                else
                    Log.ForContext("RequestType", requestType)
                    .ForContext("RequestBy", requestBy)
                    .ForContext("RequestUser", username)
                    .ForContext("RequestMessage", requestMessage, true)
                    .ForContext("Response", retval, true)
                    .Information("[Incoming] POST ASN Response To SAP, ASN Number: {RefNo1}, PO Number: {RefNo2}", refNo1, refNo2);
            }
            
            // Status mapping matches PostPO: any failed entry gives 400, otherwise 200.
            if (retval.responseDetail.Exists(s => !s.Success))
                return BadRequest(retval);
            else
                return Ok(retval);
        }

        [ApiKeyAuthorize]
        [Route("PostOrderStatus")]
        [HttpPost]
        public async Task<IActionResult> PostOrderStatus([FromBody] DorvanixOrderStatusJson data)
        {
            // Same identity and debug lookups as the other actions.
            int companyId = _userService.GetUserCompanyId();
            int userId = _userService.GetUserId();
            string username = _userService.GetUsername();
            bool enableDebugMode = _userService.GetUserCompany().EnableDebugMode;

            // Declare logging parameters
            string requestType = "Incoming";
            string requestBy = username;
            // Order number and document type fill RefNo1 and RefNo2 for the order status log
            // templates.
            string refNo1 = data.OrderNumber;
            string refNo2 = data.DocType;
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
                .Information("[Incoming] POST Order Status Request From SAP, Order Number: {RefNo1}, Doc Type: {RefNo2}", refNo1, refNo2);

            // UpdateOrderStatus uses the usual argument order: company id, user id, payload.
            JsonDetailedResponse retval = await _sAPApi.UpdateOrderStatus(companyId, userId, data);

            // Logging
            if (enableDebugMode)
            {
                // Level selection is the same as in the other actions: Error if any entry failed,
                // Information otherwise.
                if (retval.responseDetail.Exists(s => !s.Success))
                    Log.ForContext("RequestType", requestType)
                    .ForContext("RequestBy", requestBy)
                    .ForContext("RequestUser", username)
                    .ForContext("RequestMessage", requestMessage, true)
                    .ForContext("Response", retval, true)
                    .Error("[Outgoing] POST Order Status Response To SAP, Order Number: {RefNo1}, Doc Type: {RefNo2}", refNo1, refNo2);
                else
                    Log.ForContext("RequestType", requestType)
                    .ForContext("RequestBy", requestBy)
                    .ForContext("RequestUser", username)
                    .ForContext("RequestMessage", requestMessage, true)
                    .ForContext("Response", retval, true)
                    .Information("[Outgoing] POST Order Status Response To SAP, Order Number: {RefNo1}, Doc Type: {RefNo2}", refNo1, refNo2);
            }

            // One failed entry returns 400 with the whole response; otherwise 200.
            if (retval.responseDetail.Exists(s => !s.Success))
                return BadRequest(retval);
            else
                return Ok(retval);
        }

        [ApiKeyAuthorize]
        [Route("PostNonRFIDGI")]
        [HttpPost]
        public async Task<IActionResult> PostNonRFIDGI([FromBody] DorvanixNonRFIDGIJson data)
        {
            // Same identity and debug lookups as the other actions.
            int companyId = _userService.GetUserCompanyId();
            int userId = _userService.GetUserId();
            string username = _userService.GetUsername();
            bool enableDebugMode = _userService.GetUserCompany().EnableDebugMode;

            // Declare logging parameters
            string requestType = "Incoming";
            string requestBy = username;
            // Only one reference number is logged for a non-RFID GI, so these templates carry
            // RefNo1 alone.
            string refNo1 = data.SAPGINumber;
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
                .Information("[Incoming] POST Non-RFID GI Request From SAP, Order Number: {RefNo1}", refNo1);

            // CreateNonRFIDGI takes company id, user id, then payload, and its result is handled
            // exactly like the other actions.
            JsonDetailedResponse retval = await _sAPApi.CreateNonRFIDGI(companyId, userId, data);

            // Logging
            if (enableDebugMode)
            {
                // Any failed entry logs the response at Error level.
                if (retval.responseDetail.Exists(s => !s.Success))
                    Log.ForContext("RequestType", requestType)
                    .ForContext("RequestBy", requestBy)
                    .ForContext("RequestUser", username)
                    .ForContext("RequestMessage", requestMessage, true)
                    .ForContext("Response", retval, true)
                    .Error("[Incoming] POST Non-RFID GI Response To SAP, Order Number: {RefNo1}", refNo1);
                else
                    Log.ForContext("RequestType", requestType)
                    .ForContext("RequestBy", requestBy)
                    .ForContext("RequestUser", username)
                    .ForContext("RequestMessage", requestMessage, true)
                    .ForContext("Response", retval, true)
                    .Information("[Incoming] POST Non-RFID GI Response To SAP, Order Number: {RefNo1}", refNo1);
            }

            // Status mapping matches every other action here: any failed entry gives 400,
            // otherwise 200.
            if (retval.responseDetail.Exists(s => !s.Success))
                return BadRequest(retval);
            else
                return Ok(retval);
        }
    }
}
