/*
 * Serves the handheld-terminal receiving, pairing and putaway calls under api/v2/hht/Receiving.
 * Every action delegates to static methods of the Receiving logic class and wraps the result in a
 * JsonResult. Actions marked [Authorize] also pass the caller's username, company and remote IP to
 * AclHelper.hasApiAccess, each with its own action and controller type pair; the
 * [ApiKeyOrTokenAuthorize] actions make no such call. Pending-order reads validate ids and type
 * first and answer bad input with HTTP 400. Serial-based updates log the request body and turn any
 * exception into a failed response, while the posting updates retry up to three times and rethrow
 * the last failure.
 */
using Cyrivel.Api.Middleware;
using Cyrivel.Core.V2.Helpers;
using Cyrivel.Core.V2.Logics;
using JsonDataClass;
using JsonDataClass.HHT;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Swashbuckle.AspNetCore.Annotations;
using System.Collections.Generic;
using System.Threading.Tasks;
using static Cyrivel.Core.V2.Helpers.LogHelper;

namespace Cyrivel.Api.Controllers.V2.HHT
{
    /// <summary>
    /// [controller] resolves to Receiving. IgnoreApi hides these actions from the generated API
    /// description even though several carry SwaggerOperation summaries.
    /// </summary>
    [Route("api/v2/hht/[controller]")]
    [ApiController]
    [ApiExplorerSettings(IgnoreApi = true)]
    public class ReceivingController : ControllerBase
    {
        /// <summary>
        /// Gives the caller's username, company id and user id. Each action reads it at call time,
        /// before any access check or posting.
        /// </summary>
        private readonly Services.IUserService _userService;

        /// <summary>
        /// Constructor injection method
        /// </summary>
        /// <param name="userService"></param>
        public ReceivingController(Services.IUserService userService)
        {
            _userService = userService;
        }

        /// <summary>
        /// Get receiving details based on EPC
        /// </summary>
        /// <param name="EpcList">list of EPC вЂ” String values</param>
        [ApiKeyOrTokenAuthorize]
        [SwaggerOperation(Summary = "Get receiving details based on EPC")]
        [Route("CheckEpcReceivingStatus")]
        [HttpGet]
        public async Task<JsonResult> CheckEpcReceivingStatus(List<string> EpcList)
        {
            // Success is set to true whatever the lookup puts in Details. Only an exception from
            // Receiving.CheckEpcReceivingStatus stops this response, and it then propagates out of
            // the action.
            JsonSkuResponse resp = new JsonSkuResponse
            {
                Details = await Receiving.CheckEpcReceivingStatus(EpcList).ConfigureAwait(false),
                Success = true
            };

            return new JsonResult(resp);
        }

        /// <summary>
        /// Get putaway orders based on warehouse
        /// </summary>
        /// <param name="WarehouseId">Warehouse Id вЂ” Int values</param>
        [Authorize]
        [SwaggerOperation(Summary = "Get putaway orders based on warehouse")]
        [Route("GetPendingPutawayOrders")]
        [HttpGet]
        public async Task<JsonResult> GetPendingPutawayOrders(int WarehouseId)
        {
            // Identity and IP are read once up front and reused for the access check below.
            string username = _userService.GetUsername();
            int compId = _userService.GetUserCompanyId();
            string ipAddress = HttpContext.Connection.RemoteIpAddress.ToString();

            JsonOrdersResponse resp = new JsonOrdersResponse();
            // Listing putaway orders needs View on StockPutawayApi, the same pair that gates
            // GetReceivingPutawayPendingDetails.
            if (AclHelper.hasApiAccess(username, compId, ActionType.View.ToString(), ControllerType.StockPutawayApi.ToString(), ipAddress))
            {
                resp = await Receiving.GetPendingPutawayOrdersHHT(WarehouseId).ConfigureAwait(false);
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Get receiving details of type GENERATE based on order ID
        /// </summary>
        /// <param name="OrderIdList">list of Order Id вЂ” ulong values</param>
        [Authorize]
        [SwaggerOperation(Summary = "Get receiving details of type GENERATE based on order ID")]
        [Route("GetGenerateReceivingPendingDetails")]
        [HttpGet]
        public async Task<JsonResult> GetGenerateReceivingPendingDetails(List<ulong> OrderIdList)
        {
            string username = _userService.GetUsername();
            int compId = _userService.GetUserCompanyId();
            string ipAddress = HttpContext.Connection.RemoteIpAddress.ToString();

            JsonItemDetailsResponse resp = new JsonItemDetailsResponse();
            // Needs Create on StockReceivingApi, the pair also checked by
            // UpdateGenerateReceivingDetailsBySerial.
            if (AclHelper.hasApiAccess(username, compId, ActionType.Create.ToString(), ControllerType.StockReceivingApi.ToString(), ipAddress))
            {
                resp = await Receiving.GetGenerateReceivingPendingDetailsHHT(OrderIdList).ConfigureAwait(false);
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Get receiving details of type PAIRING based on order ID
        /// </summary>
        /// <param name="OrderId">Order Id вЂ” ulong values</param>
        [Authorize]
        [SwaggerOperation(Summary = "Get receiving details of type PAIRING based on order ID")]
        [Route("GetPairingReceivingPendingDetails")]
        [HttpGet]
        public async Task<JsonResult> GetPairingReceivingPendingDetails(ulong OrderId)
        {
            string username = _userService.GetUsername();
            int compId = _userService.GetUserCompanyId();
            string ipAddress = HttpContext.Connection.RemoteIpAddress.ToString();

            JsonItemDetailsResponse resp = new JsonItemDetailsResponse();
            // Pairing reads use their own pair, Pair on StockReceivingPairingApi, rather than the
            // receiving or putaway ones.
            if (AclHelper.hasApiAccess(username, compId, ActionType.Pair.ToString(), ControllerType.StockReceivingPairingApi.ToString(), ipAddress))
            {
                resp = await Receiving.GetPairingReceivingPendingDetailsHHT(OrderId);
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
            }

            return new JsonResult(resp);
        }


        /// <summary>
        /// Get receiving putaway details based on order ID
        /// </summary>
        /// <param name="OrderIdList">Order Id вЂ” List ulong values</param>
        [Authorize]
        [SwaggerOperation(Summary = "Get receiving putaway details based on order ID")]
        [Route("GetReceivingPutawayPendingDetails")]
        [HttpPut]
        public async Task<JsonResult> GetReceivingPutawayPendingDetails(List<ulong> OrderIdList)
        {
            string username = _userService.GetUsername();
            int compId = _userService.GetUserCompanyId();
            string ipAddress = HttpContext.Connection.RemoteIpAddress.ToString();

            JsonItemDetailsResponse resp = new JsonItemDetailsResponse();
            // This read is mapped to HTTP PUT, not GET, and needs View on StockPutawayApi.
            if (AclHelper.hasApiAccess(username, compId, ActionType.View.ToString(), ControllerType.StockPutawayApi.ToString(), ipAddress))
            {
                resp = await Receiving.GetReceivingPutawayPendingDetailsHHT(OrderIdList).ConfigureAwait(false);
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Update receiving details of type GENERATE based on item serial ID
        /// </summary>
        /// <param name="requestBody">requestBody of type JsonGenerateReceivingPosting</param>
        [Authorize]
        [SwaggerOperation(Summary = "Update receiving details of type GENERATE based on item serial ID")]
        [Route("UpdateGenerateReceivingDetailsBySerial")]
        [HttpPut]
        public async Task<JsonResult> UpdateGenerateReceivingDetailsBySerial([FromBody] JsonGenerateReceivingPosting requestBody)
        {
            // A fresh logger is built per call and carries controller, client IP, username and an
            // action label, which is UpdateGenerateReceivingHHT rather than the method's own name.
            LogHelper logger = new LogHelper
            {
                Controller = "ReceivingController",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpdateGenerateReceivingHHT"
            };

            JsonResponse resp = new JsonResponse();

            // compId, userId and userName all come from the caller context, not from the request
            // body.
            int compId = _userService.GetUserCompanyId();
            int userId = _userService.GetUserId();
            string userName = _userService.GetUsername();
            string ipAddress = HttpContext.Connection.RemoteIpAddress.ToString();

            // The body is logged before the access check and outside the try. Denied calls are
            // recorded too, but an exception from this logging is not caught by the handler below.
            await logger.LogAsync(compId, "IncomingJson", JsonConvert.SerializeObject(requestBody)).ConfigureAwait(false);

            try
            {
                if (AclHelper.hasApiAccess(userName, compId, ActionType.Create.ToString(), ControllerType.StockReceivingApi.ToString(), ipAddress))
                {
                    // Only WarehouseId and SerialId are taken from the body. Company, user, name
                    // and IP come from the caller context.
                    resp = await Receiving.UpdateGenerateReceivingDetailsHHT(compId, requestBody.WarehouseId, userId, userName, ipAddress, requestBody.SerialId).ConfigureAwait(false);
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "Not authenticated!";
                    // The denial is logged as PostingError with 1 as the first argument, where the
                    // incoming-body entry used compId.
                    await logger.LogAsync(1, "PostingError", resp.Message).ConfigureAwait(false);
                }
            }
            catch (System.Exception ex)
            {
                // Any exception from the access check or the logic call becomes Success false with
                // the exception's message. The client receives a JsonResult instead of an error
                // response.
                resp.Success = false;
                resp.Message = ex.Message;

                // The log gets the text built by LogHelper.GetExceptionMessage, while the client
                // only sees ex.Message.
                await logger.LogAsync(1, "PostingError", LogHelper.GetExceptionMessage(ex)).ConfigureAwait(false);
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Update receiving putaway based on item serial ID
        /// </summary>
        /// <param name="requestBody">requestBody of type JsonPutawayPosting</param>
        [Authorize]
        [SwaggerOperation(Summary = "Update receiving putaway based on item serial ID")]
        [Route("UpdateReceivingPutawayDetailsBySerial")]
        [HttpPut]
        public async Task<JsonResult> UpdateReceivingPutawayDetailsBySerial([FromBody] JsonPutawayPosting requestBody)
        {
            LogHelper logger = new LogHelper
            {
                Controller = "ReceivingController",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpdateReceivingPutawayHHT"
            };

            JsonResponse resp = new JsonResponse();

            int compId = _userService.GetUserCompanyId();
            int userId = _userService.GetUserId();
            string userName = _userService.GetUsername();
            string ipAddress = HttpContext.Connection.RemoteIpAddress.ToString();

            // The putaway body is logged before access is checked, the same way as in
            // UpdateGenerateReceivingDetailsBySerial.
            await logger.LogAsync(compId, "IncomingJson", JsonConvert.SerializeObject(requestBody)).ConfigureAwait(false);

            try
            {
                // Putaway updates need Update on StockPutawayApi, a different action than the View
                // needed to list putaway orders.
                if (AclHelper.hasApiAccess(userName, compId, ActionType.Update.ToString(), ControllerType.StockPutawayApi.ToString(), ipAddress))
                {
                    // Adds BinId from the body to the arguments. Identity fields again come from
                    // the caller context.
                    resp = await Receiving.UpdateReceivingPutawayDetailsHHT(compId, requestBody.WarehouseId, requestBody.BinId, userId, userName, ipAddress, requestBody.SerialId).ConfigureAwait(false);
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "Not authenticated!";
                    await logger.LogAsync(1, "PostingError", resp.Message).ConfigureAwait(false);
                }
            }
            catch (System.Exception ex)
            {
                // Exceptions are reported the same way as in the other serial updates: Success
                // false, the message to the client, and the full text to the log.
                resp.Success = false;
                resp.Message = ex.Message;

                await logger.LogAsync(1, "PostingError", LogHelper.GetExceptionMessage(ex)).ConfigureAwait(false);
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Update free putaway based on item serial ID
        /// </summary>
        /// <param name="requestBody">requestBody of type JsonPutawayPosting</param>
        [Authorize]
        [SwaggerOperation(Summary = "Update free putaway based on item serial ID")]
        [Route("UpdateFreePutawayDetailsBySerial")]
        [HttpPut]
        public async Task<JsonResult> UpdateFreePutawayDetailsBySerial([FromBody] JsonPutawayPosting requestBody)
        {
            LogHelper logger = new LogHelper
            {
                Controller = "ReceivingController",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpdateFreePutawayHHT"
            };

            JsonResponse resp = new JsonResponse();

            int compId = _userService.GetUserCompanyId();
            int userId = _userService.GetUserId();
            string userName = _userService.GetUsername();
            string ipAddress = HttpContext.Connection.RemoteIpAddress.ToString();

            await logger.LogAsync(compId, "IncomingJson", JsonConvert.SerializeObject(requestBody)).ConfigureAwait(false);

            try
            {
                // Free putaway is checked against its own controller type, StockFreePutawayApi,
                // with the Update action.
                if (AclHelper.hasApiAccess(userName, compId, ActionType.Update.ToString(), ControllerType.StockFreePutawayApi.ToString(), ipAddress))
                {
                    // Takes the same body fields as UpdateReceivingPutawayDetailsBySerial but
                    // calls Receiving.UpdateFreePutawayDetailsBySerial.
                    resp = await Receiving.UpdateFreePutawayDetailsBySerial(compId, requestBody.WarehouseId, requestBody.BinId, userId, userName, ipAddress, requestBody.SerialId).ConfigureAwait(false);
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "Not authenticated!";
                    await logger.LogAsync(1, "PostingError", resp.Message).ConfigureAwait(false);
                }
            }
            catch (System.Exception ex)
            {
                resp.Success = false;
                resp.Message = ex.Message;

                await logger.LogAsync(1, "PostingError", LogHelper.GetExceptionMessage(ex)).ConfigureAwait(false);
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// GetPendingReceivingOrders
        /// </summary>
        /// <param name="WarehouseId">Warehouse Id «String values</param>
        /// <param name="Type">Type «String values</param>
        /// <param name="IsUnpair">IsUnpair «Bool values</param>
        /// <param name="StartId">StartId «Ulong values</param>
        /// <param name="Limit">Limit «Integer values</param>
        [ApiKeyOrTokenAuthorize]
        [Route("GetPendingReceivingOrders")]
        [HttpGet]
        public async Task<JsonResult> GetPendingReceivingOrders(int WarehouseId, string Type, bool IsUnpair = false, ulong StartId = 0, int Limit = 0)
        {
            JsonOrdersResponse resp = new JsonOrdersResponse();
            // WarehouseId is signed here, so negative ids are rejected as well as 0. For example,
            // -1 returns 400 with Success false.
            if (WarehouseId <= 0)

            {
                resp.Success = false;
                resp.Message = "Warehouse Id does not exist";
                Response.StatusCode = 400;
                return new JsonResult(resp);
            }
            // Type?.Trim() maps null to null and whitespace to empty, so null, "" and "  " all get
            // 400. A padded value such as " A " is still forwarded untrimmed.
            if (string.IsNullOrEmpty(Type?.Trim()))
            {
                resp.Success = false;
                resp.Message = "Order type must be specified";
                Response.StatusCode = 400;
                return new JsonResult(resp);
            }
            StartId = StartId < 0 ? 0 : StartId;
            // A negative Limit is raised to 0, so Limit=-5 reaches the logic call as 0.
            Limit = Limit < 0 ? 0 : Limit;

            // IsUnpair, StartId and Limit are forwarded as given or clamped. Their meaning is
            // decided by Receiving.GetPendingReceivingOrders.
            resp = await Receiving.GetPendingReceivingOrders(WarehouseId, Type, IsUnpair, StartId, Limit).ConfigureAwait(false);
            return new JsonResult(resp);
        }


        /// <summary>
        /// GetPendingReceivingOrderDetails
        /// </summary>
        /// <param name="OrderId">Order Id «String values</param>
        /// <param name="Type">Type «String values</param>
        [ApiKeyOrTokenAuthorize]
        [Route("GetPendingReceivingOrderDetails")]
        [HttpGet]
        public async Task<JsonResult> GetPendingReceivingOrderDetails(ulong OrderId, string Type)
        {
            JsonSkuResponse resp = new JsonSkuResponse();
            // OrderId is unsigned, so only 0 is rejected.
            if (OrderId <= 0)
            {
                resp.Success = false;
                resp.Message = "Selected order does not exist";
                Response.StatusCode = 400;
                return new JsonResult(resp);
            }
            // Uses the same null-or-blank Type rule as GetPendingReceivingOrders.
            if (string.IsNullOrEmpty(Type?.Trim()))
            {
                resp.Success = false;
                resp.Message = "Order type must be specified";
                Response.StatusCode = 400;
                return new JsonResult(resp);
            }

            // Type is forwarded untrimmed, exactly as it arrived.
            resp = await Receiving.GetPendingReceivingOrderDetails(OrderId, Type).ConfigureAwait(false);
            return new JsonResult(resp);
        }

        /// <summary>
        /// GetPairedReceivingOrderDetails
        /// </summary>
        /// <param name="OrderId">Order Id «String values</param>
        [ApiKeyOrTokenAuthorize]
        [Route("GetPairedReceivingOrderDetails")]
        [HttpGet]
        public async Task<JsonResult> GetPairedReceivingOrderDetails(ulong OrderId)
        {
            JsonSkuResponse resp = new JsonSkuResponse();
            // Only OrderId=0 is rejected before the paired-details lookup.
            if (OrderId <= 0)
            {
                resp.Success = false;
                resp.Message = "Selected order does not exist";
                Response.StatusCode = 400;
                return new JsonResult(resp);
            }

            resp = await Receiving.GetPairedReceivingOrderDetails(OrderId).ConfigureAwait(false);
            return new JsonResult(resp);
        }

        /// <summary>
        /// GetPairedReceivingSerials
        /// </summary>
        /// <param name="DetailId">Detail Id «Ulong values</param>
        [ApiKeyOrTokenAuthorize]
        [Route("GetPairedReceivingSerials")]
        [HttpGet]
        public async Task<JsonResult> GetPairedReceivingSerials(ulong DetailId)
        {
            JsonSerialResponse resp = new JsonSerialResponse();
            // DetailId is unsigned, so 0 is the only value that returns 400.
            if (DetailId <= 0)
            {
                resp.Success = false;
                resp.Message = "Selected detail does not exist";
                Response.StatusCode = 400;
                return new JsonResult(resp);
            }

            resp = await Receiving.GetPairedReceivingSerials(DetailId).ConfigureAwait(false);
            return new JsonResult(resp);
        }

        /// <summary>
        /// CheckReceivingEpc
        /// </summary>
        /// <param name="EpcList">EpcList «String values</param>
        [ApiKeyOrTokenAuthorize]
        [Route("CheckReceivingEpc")]
        [HttpGet]
        public async Task<JsonResult> CheckReceivingEpc(List<string> EpcList)
        {
            // As with CheckEpcReceivingStatus, Success is true whenever the lookup returns without
            // throwing.
            JsonSkuResponse resp = new JsonSkuResponse
            {
                Details = await Receiving.CheckReceivingEpc(EpcList).ConfigureAwait(false),
                Success = true
            };

            return new JsonResult(resp);
        }

        /// <summary>
        /// Update pairing receiving
        /// </summary>
        /// <param name="requestBody">requestBody of type JsonReceivingPosting</param>
        [ApiKeyOrTokenAuthorize]
        [Route("UpdatePairingReceiving")]
        [HttpPost]
        public async Task<JsonResult> UpdatePairingReceiving([FromBody] JsonReceivingPosting requestBody)
        {
            JsonResponse resp = new JsonResponse();
            // Used only to record attempts that will be retried. The last failure is rethrown
            // unlogged.
            LogHelper logHelper = new LogHelper();
            // Allows at most three attempts. Trace: failures move the counter from 3 to 2 to 1,
            // each time with a pause, and a failure at 1 rethrows.
            int retryCount = 3;
            // User and company ids are read once before the loop, so every attempt posts with the
            // same identity.
            int userId = _userService.GetUserId();
            int compId = _userService.GetUserCompanyId();
            while (retryCount > 0)
            {
                try
                {
                    resp = await Receiving.UpdatePairingReceiving(requestBody, userId, compId).ConfigureAwait(false);
                    // Zeroing the counter stops the loop after a successful post.
                    retryCount = 0;
                }
                catch (System.Exception ex)
                {
                    if (retryCount > 1)
                    {
                        retryCount -= 1;
                        int delayMs = 500;
                        System.Random random = new System.Random();
                        logHelper.Log(ControllerContext.ActionDescriptor.ActionName, ex.Message + ": " + ex.StackTrace);
                        // random.Next(1, 5) returns 1 to 4, giving a pause of 500 to 2000 ms in
                        // steps of 500.
                        await Task.Delay(random.Next(1, 5) * delayMs);
                    }
                    else
                        throw;
                }
            }
            return new JsonResult(resp);
        }

        /// <summary>
        /// Update unpair
        /// </summary>
        /// <param name="requestBody">requestBody of type JsonReceivingPosting</param>
        [ApiKeyOrTokenAuthorize]
        [Route("UpdateUnpair")]
        [HttpPost]
        public async Task<JsonResult> UpdateUnpair([FromBody] JsonReceivingPosting requestBody)
        {
            JsonResponse resp = new JsonResponse();
            LogHelper logHelper = new LogHelper();
            // Uses the same three-attempt pattern as UpdatePairingReceiving, with the same random
            // pause, applied to Receiving.UpdateUnpair.
            int retryCount = 3;
            int userId = _userService.GetUserId();
            int compId = _userService.GetUserCompanyId();
            while (retryCount > 0)
            {
                try
                {
                    // The whole request body goes to the logic call with the caller's user and
                    // company ids.
                    resp = await Receiving.UpdateUnpair(requestBody, userId, compId).ConfigureAwait(false);
                    retryCount = 0;
                }
                catch (System.Exception ex)
                {
                    if (retryCount > 1)
                    {
                        // Decrements only while another attempt remains. With the counter at 1 the
                        // catch rethrows instead.
                        retryCount -= 1;
                        int delayMs = 500;
                        System.Random random = new System.Random();
                        logHelper.Log(ControllerContext.ActionDescriptor.ActionName, ex.Message + ": " + ex.StackTrace);
                        await Task.Delay(random.Next(1, 5) * delayMs);
                    }
                    else
                        throw;
                }
            }
            return new JsonResult(resp);
        }

        /// <summary>
        /// Update Generate Receiving
        /// </summary>
        /// <param name="requestBody">requestBody of type JsonReceivingPosting</param>
        [ApiKeyOrTokenAuthorize]
        [Route("UpdateGenerateReceiving")]
        [HttpPost]
        public async Task<JsonResult> UpdateGenerateReceiving([FromBody] JsonReceivingPosting requestBody)
        {
            JsonResponse resp = new JsonResponse();
            LogHelper logHelper = new LogHelper();
            // Uses the same three-attempt pattern again, applied to
            // Receiving.UpdateGenerateReceiving.
            int retryCount = 3;
            int userId = _userService.GetUserId();
            int compId = _userService.GetUserCompanyId();
            while (retryCount > 0)
            {
                try
                {
                    // A success sets the counter to 0 on the next line, which ends the loop.
                    resp = await Receiving.UpdateGenerateReceiving(requestBody, userId, compId).ConfigureAwait(false);
                    retryCount = 0;
                }
                catch (System.Exception ex)
                {
                    if (retryCount > 1)
                    {
                        retryCount -= 1;
                        int delayMs = 500;
                        System.Random random = new System.Random();
                        logHelper.Log(ControllerContext.ActionDescriptor.ActionName, ex.Message + ": " + ex.StackTrace);
                        // Each retried failure is logged with the action name, message and stack
                        // trace before the pause.
                        await Task.Delay(random.Next(1, 5) * delayMs);
                    }
                    else
                        throw;
                }
            }
            return new JsonResult(resp);
        }

    }
}
