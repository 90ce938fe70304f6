/*
 * Exposes HTTP endpoints for receiving, pairing, putaway, migration, EPC look-ups and load
 * testing. Each action delegates its real work to static methods on
 * Cyrivel.Core.V2.Logics.Receiving or General. Most actions first call AclHelper.hasApiAccess with
 * the caller's username, company id, an action/controller right pair and the remote IP, and on
 * refusal answer with Success false and "Not authenticated!". Many update and enqueue actions wrap
 * their single logic call in a three-attempt retry loop with a randomised pause. The controller
 * keeps no state of its own beyond the two injected services, which it queries afresh inside each
 * request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using JsonDataClass;
using JsonDataClass.HHT;
using JsonDataClass.Dorvanix.V2;
using Cyrivel.Api.Services;
using Cyrivel.Core.Helpers;
using Cyrivel.Api.Middleware;
using Cyrivel.Core.V2.Logics;
using Cyrivel.Core.V2.Helpers;
using AclHelper = Cyrivel.Core.Helpers.AclHelper;
using Z.Dapper.Plus;
using Cyrivel.Sync.Helpers;
using Cyrivel.Data.Model;
using JsonDataClass.V2;
using Serilog;
using Newtonsoft.Json;
using Swashbuckle.AspNetCore.Annotations;
using JsonResponse = JsonDataClass.Dorvanix.V2.JsonResponse;
using JsonSerialResponse = JsonDataClass.HHT.JsonSerialResponse;
using JsonSkuResponse = JsonDataClass.HHT.JsonSkuResponse;
using JsonPutawayPosting = JsonDataClass.Dorvanix.V2.JsonPutawayPosting;
using JsonSerialAdjustPosting = JsonDataClass.Dorvanix.V2.JsonSerialAdjustPosting;
using JsonSerialPosting = JsonDataClass.Dorvanix.V2.JsonSerialPosting;
using LogHelper = Cyrivel.Core.Helpers.LogHelper;
using LogHelperV2 = Cyrivel.Core.V2.Helpers.LogHelper;

namespace Cyrivel.Api.Controllers.V2.Dorvanix
{
    /// <summary>
    /// The route resolves to api/v2/dorvanix/Receiving because ASP.NET Core replaces the
    /// [controller] token with the class name minus its Controller suffix. IgnoreApi keeps every
    /// action out of the API explorer, so the SwaggerOperation summaries below do not surface in
    /// generated documentation.
    /// </summary>
    [Route("api/v2/dorvanix/[controller]")]
    [ApiController]
    [ApiExplorerSettings(IgnoreApi = true)]
    public class ReceivingController : ControllerBase
    {
        /// <summary>
        /// Source of the caller's username, user id, company id and company settings. Access
        /// checks, log helpers and logic calls all query it again inside each action instead of
        /// caching values in fields.
        /// </summary>
        private readonly IUserService _userService;
        /// <summary>
        /// Read only by RegisterSerial, which persists the posted registration list through it
        /// after the access check passes.
        /// </summary>
        private ILocalDataService _localDataService;
        /// <summary>
        /// Both services arrive through dependency injection. Nothing else is stored, so actions
        /// share no data between requests except what these services hold.
        /// </summary>
        public ReceivingController(
            IUserService userService, ILocalDataService localDataService)
        {
            _userService = userService;
            _localDataService = localDataService;
        }



        #region HHT
        /// <summary>
        /// Lists receiving orders for a warehouse, order type and unpair flag. The company's debug
        /// flag and id are read before the access check so that both the empty-result branch and
        /// the refusal branch can log. An empty list is still a success; only the message tells the
        /// client nothing was found.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "Get receiving orders based on warehouse and order type")]
        [Route("GetReceivingOrders")]
        [HttpGet]
        public async Task<JsonResult> GetReceivingOrders(int WarehouseId, string type, bool IsUnpair)
        {
            // The envelope starts with default values, and each branch below fills in Success,
            // Message and, when allowed, Orders.
            JsonOrdersResponse resp = new JsonOrdersResponse();
            // Controller, action, client IP and username are set once here, so each Log call below
            // only supplies company id, a category and the message text.
            LogHelper Logger = new LogHelper
            {
                Controller = "Receiving",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = this._userService.GetUsername(),
                Action = "GetReceivingOrders"
            };
            // Read up front because GetUserCompany is needed for the flag in two separate
            // branches; with debug mode off neither branch writes a log entry.
            var debugModeEnable = this._userService.GetUserCompany().EnableDebugMode;
            var compId = this._userService.GetUserCompanyId();

            // This endpoint, like most read endpoints here, needs the FRONT_END_LIST action on the
            // STOCK_TRANSFER controller. Both enum values are passed by name through ToString, and
            // the client IP comes from the connection, not from any forwarded header.
            if (AclHelper.hasApiAccess(this._userService.GetUsername(), this._userService.GetUserCompanyId(), ActionType.FRONT_END_LIST.ToString(), ControllerType.STOCK_TRANSFER.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                // The logic must return a list rather than null, because Any() is called on it
                // immediately afterwards.
                resp.Orders = await Cyrivel.Core.V2.Logics.Receiving.GetDorvanixReceivingOrdersHHT(WarehouseId, type, IsUnpair);
                resp.Success = true;
                if (!resp.Orders.Any())
                {
                    // Success is set true again on the empty path, so clients must look at Message
                    // or the list length to tell an empty result from a filled one. In debug mode
                    // the empty case is still logged with an "Error:" prefix even though Success
                    // stays true.
                    resp.Success = true;
                    resp.Message = "No orders found";
                    if (debugModeEnable)
                    {
                        Logger.Log(compId, "Receiving", "Error: [" + resp.Message + "]");
                    }
                }
            }
            else
            {
                // Refused callers get Success false. The log entry is written only when the
                // company has debug mode switched on.
                resp.Success = false;
                resp.Message = "Not authenticated!";
                if (debugModeEnable)
                {
                    Logger.Log(compId, "Receiving", "Error: [" + resp.Message + "]");
                }
            }

            return new JsonResult(resp);
        }


        /// <summary>
        /// Same flow as GetReceivingOrders, but narrowed to orders that contain the given
        /// ItemMasterId. The empty-result message, the success flag and the debug logging behave
        /// exactly as there.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "Get receiving orders based on warehouse and order type")]
        [Route("GetReceivingOrdersBySku")]
        [HttpGet]
        public async Task<JsonResult> GetReceivingOrdersBySku(int WarehouseId, string type, int ItemMasterId, bool IsUnpair)
        {
            JsonOrdersResponse resp = new JsonOrdersResponse();
            LogHelper Logger = new LogHelper
            {
                Controller = "Receiving",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = this._userService.GetUsername(),
                Action = "GetReceivingOrdersBySku"
            };
            var debugModeEnable = this._userService.GetUserCompany().EnableDebugMode;
            var compId = this._userService.GetUserCompanyId();

            if (AclHelper.hasApiAccess(this._userService.GetUsername(), this._userService.GetUserCompanyId(), ActionType.FRONT_END_LIST.ToString(), ControllerType.STOCK_TRANSFER.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                // The extra ItemMasterId is forwarded together with the warehouse, type and unpair
                // flag. Filtering happens in the logic layer, not here.
                resp.Orders = await Cyrivel.Core.V2.Logics.Receiving.GetDorvanixReceivingOrdersBySkuHHT(WarehouseId, type, ItemMasterId, IsUnpair);
                resp.Success = true;
                if (!resp.Orders.Any())
                {
                    resp.Success = true;
                    resp.Message = "No orders found";
                    if (debugModeEnable)
                    {
                        Logger.Log(compId, "Receiving", "Error: [" + resp.Message + "]");
                    }
                }
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
                if (debugModeEnable)
                {
                    Logger.Log(compId, "Receiving", "Error: [" + resp.Message + "]");
                }
            }

            return new JsonResult(resp);
        }


        /// <summary>
        /// Third order-list variant. It builds no logger and reads no debug flag, and it forwards
        /// IsOutlet to the logic unchanged. Emptiness is tested with Count &lt; 1 rather than
        /// Any(), with the same result for a list.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "Get receiving orders based on warehouse and order type")]
        [Route("GetReceivingOrders2")]
        [HttpGet]
        public async Task<JsonResult> GetReceivingOrders2(int WarehouseId, string Type, bool IsOutlet)
        {
            JsonOrdersResponse resp = new JsonOrdersResponse();
            if (AclHelper.hasApiAccess(this._userService.GetUsername(), this._userService.GetUserCompanyId(), ActionType.FRONT_END_LIST.ToString(), ControllerType.STOCK_TRANSFER.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                resp.Orders = await Cyrivel.Core.V2.Logics.Receiving.GetDorvanixReceivingOrders2(WarehouseId, Type, IsOutlet).ConfigureAwait(false);
                resp.Success = true;
                // An empty list keeps Success true and only adds the "No orders found" message.
                if (resp.Orders.Count < 1)
                {
                    resp.Message = "No orders found";
                }
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Returns SKU detail lines for one order and type. An empty result keeps Success true and
        /// adds a message saying the order may be inactive, closed or cancelled, so the message is
        /// the client's only signal.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "Get receiving details based on order ID and function")]
        [Route("GetReceivingDetails")]
        [HttpGet]
        public async Task<JsonResult> GetReceivingDetails(ulong OrderId, string Type)
        {
            JsonSkuResponse resp = new JsonSkuResponse();

            if (AclHelper.hasApiAccess(this._userService.GetUsername(), this._userService.GetUserCompanyId(), ActionType.FRONT_END_LIST.ToString(), ControllerType.STOCK_TRANSFER.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                resp.Details = await Cyrivel.Core.V2.Logics.Receiving.GetDorvanixReceivingDetails(OrderId, Type).ConfigureAwait(false);
                if (resp.Details.Any())
                {
                    resp.Success = true;
                }
                else
                {
                    resp.Success = true;
                    resp.Message = "No details found, order might be inactive, closed or cancelled";
                }
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
            }

            return new JsonResult(resp);
        }


        /// <summary>
        /// Returns the paired detail lines of an order. Unlike GetReceivingDetails and
        /// GetReceivedDetails, an empty list here sets Success false, so clients can treat "nothing
        /// paired" as a failure.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "Get paired details based on order ID")]
        [Route("GetPairedDetails")]
        [HttpGet]
        public async Task<JsonResult> GetPairedDetails(ulong OrderId)
        {
            JsonSkuResponse resp = new JsonSkuResponse();

            if (AclHelper.hasApiAccess(this._userService.GetUsername(), this._userService.GetUserCompanyId(), ActionType.FRONT_END_LIST.ToString(), ControllerType.STOCK_TRANSFER.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                resp.Details = await Cyrivel.Core.V2.Logics.Receiving.GetDorvanixPairedDetails(OrderId).ConfigureAwait(false);
                if (resp.Details.Any())
                {
                    resp.Success = true;
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "No details found, order might be inactive, closed or cancelled";
                }
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
            }

            return new JsonResult(resp);
        }


        /// <summary>
        /// Returns the paired serials of one receiving detail line. On the allowed path the logic
        /// returns a complete JsonSerialResponse, so the object built above is replaced and
        /// Success, Message and the serials all come from the logic.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "Get paired serials based on receiving detail ID")]
        [Route("GetPairedSerials")]
        [HttpGet]
        public async Task<JsonResult> GetPairedSerials(ulong DetailId)
        {
            JsonSerialResponse resp = new JsonSerialResponse();

            if (AclHelper.hasApiAccess(this._userService.GetUsername(), this._userService.GetUserCompanyId(), ActionType.FRONT_END_LIST.ToString(), ControllerType.STOCK_TRANSFER.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                resp = await Cyrivel.Core.V2.Logics.Receiving.GetDorvanixPairedSerials(DetailId).ConfigureAwait(false);
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
            }

            return new JsonResult(resp);
        }


        /// <summary>
        /// Returns the detail lines already received for an order. Empty results succeed with the
        /// same inactive/closed/cancelled message used by GetReceivingDetails.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "Get received details based on order ID")]
        [Route("GetReceivedDetails")]
        [HttpGet]
        public async Task<JsonResult> GetReceivedDetails(ulong OrderId)
        {
            JsonSkuResponse resp = new JsonSkuResponse();

            if (AclHelper.hasApiAccess(this._userService.GetUsername(), this._userService.GetUserCompanyId(), ActionType.FRONT_END_LIST.ToString(), ControllerType.STOCK_TRANSFER.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                resp.Details = await Cyrivel.Core.V2.Logics.Receiving.GetDorvanixReceivedDetails(OrderId).ConfigureAwait(false);
                if (resp.Details.Any())
                {
                    resp.Success = true;
                }
                else
                {
                    resp.Success = true;
                    resp.Message = "No details found, order might be inactive, closed or cancelled";
                }
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
            }

            return new JsonResult(resp);
        }


        /// <summary>
        /// Transfer-order counterpart of GetReceivedDetails. Only the logic method differs; the
        /// access right, empty handling and messages are identical.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "Get received details based on order ID")]
        [Route("GetTransferReceivedDetails")]
        [HttpGet]
        public async Task<JsonResult> GetTransferReceivedDetails(ulong OrderId)
        {
            JsonSkuResponse resp = new JsonSkuResponse();

            if (AclHelper.hasApiAccess(this._userService.GetUsername(), this._userService.GetUserCompanyId(), ActionType.FRONT_END_LIST.ToString(), ControllerType.STOCK_TRANSFER.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                resp.Details = await Cyrivel.Core.V2.Logics.Receiving.GetDorvanixTransferReceivedDetails(OrderId).ConfigureAwait(false);
                if (resp.Details.Any())
                {
                    resp.Success = true;
                }
                else
                {
                    resp.Success = true;
                    resp.Message = "No details found, order might be inactive, closed or cancelled";
                }
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Checks a container id against an order. The logic's JsonResponse replaces resp entirely,
        /// so its Success and Message decide what the client sees on the allowed path.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "Check receiving container")]
        [Route("CheckReceivingContainer")]
        [HttpGet]
        public async Task<JsonResult> CheckReceivingContainer(string ContainerId, ulong OrderId)
        {
            JsonResponse resp = new JsonResponse();

            if (AclHelper.hasApiAccess(this._userService.GetUsername(), this._userService.GetUserCompanyId(), ActionType.FRONT_END_LIST.ToString(), ControllerType.STOCK_TRANSFER.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                resp = await Cyrivel.Core.V2.Logics.Receiving.CheckDorvanixReceivingContainer(ContainerId, OrderId).ConfigureAwait(false);
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
            }

            return new JsonResult(resp);
        }


        /// <summary>
        /// Declared as POST so the EPC list and document type arrive together in the request body
        /// as a JsonSerialRequest. Access is gated only by the Authorize attribute, with no
        /// AclHelper call, and Success is set true whenever the logic returns without throwing.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "Get receiving details based on EPC")]
        [Route("CheckReturnReceivingEpc")]
        [HttpPost]
        public async Task<JsonResult> CheckReturnReceivingEpc(JsonSerialRequest request)
        {
            JsonSkuResponse resp = new JsonSkuResponse();


            // Both EpcList and DocType are handed to the logic as sent. No duplicate or blank
            // filtering is done here, unlike CheckEpcReceivingStatus.
            resp.Details = await Cyrivel.Core.V2.Logics.Receiving.CheckDorvanixReturnReceivingEpc(request.EpcList, request.DocType).ConfigureAwait(false);
            resp.Success = true;

            return new JsonResult(resp);
        }


        /// <summary>
        /// Looks up detail lines for a list of EPCs in the factory receiving context. The list
        /// reaches the logic exactly as bound, with no filtering and no AclHelper check. Success is
        /// true whenever the call returns.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "Get receiving details based on EPC")]
        [Route("CheckFactoryReceivingEpc")]
        [HttpGet]
        public async Task<JsonResult> CheckFactoryReceivingEpc(List<string> EpcList)
        {
            JsonSkuResponse resp = new JsonSkuResponse();


            resp.Details = await Cyrivel.Core.V2.Logics.Receiving.CheckDorvanixFactoryReceivingEpc(EpcList).ConfigureAwait(false);
            resp.Success = true;

            return new JsonResult(resp);
        }


        /// <summary>
        /// Outlet receiving variant with the same shape as CheckFactoryReceivingEpc; only the logic
        /// method differs.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "Get receiving details based on EPC")]
        [Route("CheckOutletReceivingEpc")]
        [HttpGet]
        public async Task<JsonResult> CheckOutletReceivingEpc(List<string> EpcList)
        {
            JsonSkuResponse resp = new JsonSkuResponse();


            resp.Details = await Cyrivel.Core.V2.Logics.Receiving.CheckDorvanixOutletReceivingEpc(EpcList).ConfigureAwait(false);
            resp.Success = true;

            return new JsonResult(resp);
        }


        /// <summary>
        /// Carton amendment variant with the same shape again. The list is passed unfiltered and
        /// Success is always true on return.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "Get receiving details based on EPC")]
        [Route("CheckCartonAmendEpc")]
        [HttpGet]
        public async Task<JsonResult> CheckCartonAmendEpc(List<string> EpcList)
        {
            JsonSkuResponse resp = new JsonSkuResponse();


            resp.Details = await Cyrivel.Core.V2.Logics.Receiving.CheckDorvanixCartonAmendEpc(EpcList).ConfigureAwait(false);
            resp.Success = true;

            return new JsonResult(resp);
        }


        /// <summary>
        /// Success starts false, so every early return below reports failure with no Details and no
        /// Message. It only becomes true after the logic call returns.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "Get receiving details based on EPC")]
        [Route("CheckEpcReceivingStatus")]
        [HttpGet]
        public async Task<JsonResult> CheckEpcReceivingStatus(List<string> EpcList)
        {
            JsonSkuResponse resp = new JsonSkuResponse();
            resp.Success = false;

            // Basic validation
            if (EpcList == null || !EpcList.Any())
            {
                // A null or empty input list returns at this point, before any filtering or
                // database work.
                return new JsonResult(resp);
            }

            // Remove duplicates and null/empty values
            EpcList = EpcList.Where(epc => !string.IsNullOrWhiteSpace(epc))
                             .Distinct()
                             .ToList();

            // Filtering can leave nothing: [" ", null, ""] becomes an empty list and returns the
            // same failure envelope. Duplicates collapse through Distinct with the default ordinal
            // string equality, so ["A", "A", "B"] becomes ["A", "B"], while "a" and "A" both stay.
            // Entries are not trimmed, so " A" is kept apart from "A".
            if (!EpcList.Any())
            {
                return new JsonResult(resp);
            }

            // The cleaned list keeps the order of first occurrences, because Distinct yields items
            // in input order.
            resp.Details = await Cyrivel.Core.V2.Logics.Receiving.CheckDorvanixEpcReceivingStatus(EpcList).ConfigureAwait(false);
            resp.Success = true;

            return new JsonResult(resp);
        }

        /// <summary>
        /// Same validation, same filtering and the same logic call as CheckEpcReceivingStatus. The
        /// only difference is that it is guarded by ApiKeyAuthorize instead of Authorize.
        /// </summary>
        [ApiKeyAuthorize]
        [SwaggerOperation(Summary = "Get details based on EPC")]
        [Route("CheckEpcStatus")]
        [HttpGet]
        public async Task<JsonResult> CheckEpcStatus(List<string> EpcList)
        {
            JsonSkuResponse resp = new JsonSkuResponse();
            // Early returns below carry this false flag with Details left unset.
            resp.Success = false;

            // Basic validation
            if (EpcList == null || !EpcList.Any())
            {
                return new JsonResult(resp);
            }

            // Remove duplicates and null/empty values
            EpcList = EpcList.Where(epc => !string.IsNullOrWhiteSpace(epc))
                             .Distinct()
                             .ToList();

            if (!EpcList.Any())
            {
                return new JsonResult(resp);
            }

            // The receiving-status logic is reused, so both EPC status endpoints return the same
            // details for the same list.
            resp.Details = await Cyrivel.Core.V2.Logics.Receiving.CheckDorvanixEpcReceivingStatus(EpcList).ConfigureAwait(false);
            resp.Success = true;

            return new JsonResult(resp);
        }

        /// <summary>
        /// Looks up a receiving container by id. On the allowed path the logic's whole
        /// JsonSkuResponse replaces resp, including its Success flag and message.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "Get receiving container details based on container ID")]
        [Route("QueryReceivingContainer")]
        [HttpGet]
        public async Task<JsonResult> QueryReceivingContainer(string ContainerId)
        {
            JsonSkuResponse resp = new JsonSkuResponse();

            if (AclHelper.hasApiAccess(this._userService.GetUsername(), this._userService.GetUserCompanyId(), ActionType.FRONT_END_LIST.ToString(), ControllerType.STOCK_TRANSFER.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                resp = await Cyrivel.Core.V2.Logics.Receiving.QueryDorvanixReceivingContainer(ContainerId).ConfigureAwait(false);
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
            }

            return new JsonResult(resp);
        }


        /// <summary>
        /// Returns SKU lines found in a container. It uses the same replace-the-envelope pattern as
        /// QueryReceivingContainer.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "Get receiving details based on container ID")]
        [Route("QueryReceivingSkuByContainer")]
        [HttpGet]
        public async Task<JsonResult> QueryReceivingSkuByContainer(string ContainerId)
        {
            JsonSkuResponse resp = new JsonSkuResponse();

            if (AclHelper.hasApiAccess(this._userService.GetUsername(), this._userService.GetUserCompanyId(), ActionType.FRONT_END_LIST.ToString(), ControllerType.STOCK_TRANSFER.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                resp = await Cyrivel.Core.V2.Logics.Receiving.QueryDorvanixReceivingSkuByContainer(ContainerId).ConfigureAwait(false);
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Returns the warehouse-to-brand map of an entity. There is no AclHelper check, and the
        /// object created first is immediately replaced by the logic's response, which is returned
        /// unchanged.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "Get warehouse brand map based on entity")]
        [Route("QueryEntityWarehouseBrandMap")]
        [HttpGet]
        public async Task<JsonResult> QueryEntityWarehouseBrandMap(int EntityId)
        {
            JsonEntityWarehouseBrandResponse resp = new JsonEntityWarehouseBrandResponse();

            resp = await Cyrivel.Core.V2.Logics.Receiving.QueryDorvanixEntityWarehouseBrandMap(EntityId).ConfigureAwait(false);

            return new JsonResult(resp);
        }

        /// <summary>
        /// Posts factory pairing for the caller's user id. Only the logic call sits inside the try,
        /// so an exception from the access check or from reading the user service is not retried.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "Update factory pairing details")]
        [Route("UpdateFactoryPairing")]
        [HttpPut]
        public async Task<JsonResult> UpdateFactoryPairing(JsonFactoryReceivingPosting requestBody)
        {
            LogHelper Logger = new LogHelper();
            JsonResponse resp = new JsonResponse();

            if (AclHelper.hasApiAccess(this._userService.GetUsername(), this._userService.GetUserCompanyId(), ActionType.FRONT_END_LIST.ToString(), ControllerType.STOCK_TRANSFER.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                // Retry budget of three attempts in all. First failure: 3 > 1, so the count drops
                // to 2, the error is logged, and the loop waits rnd.Next(1,5)*500 ms, which is
                // 500, 1000, 1500 or 2000 ms because the upper bound is exclusive. Second failure:
                // 2 > 1, the count drops to 1, and it waits again. Third failure: 1 is not > 1, so
                // the exception is rethrown. A successful call sets the count to 0 to leave the
                // loop.
                int retryCount = 3;
                while (retryCount > 0)
                {
                    try
                    {
                        // Each retry repeats the whole logic call with the same body. Any writes a
                        // failed attempt already made are not rolled back here, so the logic must
                        // cope with being run again.
                        resp = await Cyrivel.Core.V2.Logics.Receiving.UpdateDorvanixFactoryPairing(requestBody, this._userService.GetUserId()).ConfigureAwait(false);
                        retryCount = 0;
                    }
                    catch (Exception ex)
                    {
                        // Only retried failures are logged, with message and stack trace under the
                        // action's own category. The final failure is rethrown without a log entry
                        // here and reaches the ASP.NET Core pipeline instead of becoming a JSON
                        // envelope.
                        if (retryCount > 1)
                        {
                            retryCount--;
                            int delayInMs = 500;
                            Random rnd = new Random();
                            await Logger.LogAsync(this._userService.GetUserCompanyId(), "UpdateFactoryPairing", ex.Message + ": " + ex.StackTrace).ConfigureAwait(false);
                            // The wait is a random multiple of 500 ms between one and four, so it
                            // does not grow with the attempt number. At most two waits occur,
                            // totalling no more than 4000 ms.
                            await Task.Delay((rnd.Next(1, 5)) * delayInMs);
                        }
                        else
                        {
                            // A bare throw keeps the original stack trace of the third failure.
                            throw;
                        }
                    }
                }
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
            }

            return new JsonResult(resp);
        }


        /// <summary>
        /// Unpair counterpart of UpdateFactoryPairing. It uses the same three-attempt loop and
        /// forwards the caller's user id. Failures are logged under the UpdateFactoryUnpair
        /// category.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "Update factory unpair details")]
        [Route("UpdateFactoryUnpair")]
        [HttpPut]
        public async Task<JsonResult> UpdateFactoryUnpair(JsonFactoryReceivingPosting requestBody)
        {
            LogHelper Logger = new LogHelper();
            JsonResponse resp = new JsonResponse();

            if (AclHelper.hasApiAccess(this._userService.GetUsername(), this._userService.GetUserCompanyId(), ActionType.FRONT_END_LIST.ToString(), ControllerType.STOCK_TRANSFER.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                int retryCount = 3;
                while (retryCount > 0)
                {
                    try
                    {
                        resp = await Cyrivel.Core.V2.Logics.Receiving.UpdateDorvanixFactoryUnpair(requestBody, this._userService.GetUserId()).ConfigureAwait(false);
                        retryCount = 0;
                    }
                    catch (Exception ex)
                    {
                        if (retryCount > 1)
                        {
                            retryCount--;
                            int delayInMs = 500;
                            Random rnd = new Random();
                            await Logger.LogAsync(this._userService.GetUserCompanyId(), "UpdateFactoryUnpair", ex.Message + ": " + ex.StackTrace).ConfigureAwait(false);
                            await Task.Delay((rnd.Next(1, 5)) * delayInMs);
                        }
                        else
                        {
                            throw;
                        }
                    }
                }
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Posts factory receiving with the caller's user id and company id, plus a literal false
        /// as the last argument. It uses the same three-attempt retry and logging as the pairing
        /// endpoints.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "Update factory receiving details")]
        [Route("UpdateFactoryReceiving")]
        [HttpPut]
        public async Task<JsonResult> UpdateFactoryReceiving(JsonFactoryReceivingPosting requestBody)
        {
            LogHelper Logger = new LogHelper();
            JsonResponse resp = new JsonResponse();

            if (AclHelper.hasApiAccess(this._userService.GetUsername(), this._userService.GetUserCompanyId(), ActionType.FRONT_END_LIST.ToString(), ControllerType.STOCK_TRANSFER.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                int retryCount = 3;
                while (retryCount > 0)
                {
                    try
                    {
                        resp = await Cyrivel.Core.V2.Logics.Receiving.UpdateDorvanixFactoryReceiving(requestBody, this._userService.GetUserId(), this._userService.GetUserCompanyId(), false).ConfigureAwait(false);
                        retryCount = 0;
                    }
                    catch (Exception ex)
                    {
                        if (retryCount > 1)
                        {
                            retryCount--;
                            int delayInMs = 500;
                            Random rnd = new Random();
                            await Logger.LogAsync(this._userService.GetUserCompanyId(), "UpdateFactoryReceiving", ex.Message + ": " + ex.StackTrace).ConfigureAwait(false);
                            await Task.Delay((rnd.Next(1, 5)) * delayInMs);
                        }
                        else
                        {
                            throw;
                        }
                    }
                }
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Outlet variant of UpdateFactoryReceiving. It forwards the user id and a literal false
        /// but no company id, with the same retry loop.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "Update outlet's factory receiving details")]
        [Route("UpdateOutletFactoryReceiving")]
        [HttpPut]
        public async Task<JsonResult> UpdateOutletFactoryReceiving(JsonFactoryReceivingPosting requestBody)
        {
            LogHelper Logger = new LogHelper();
            JsonResponse resp = new JsonResponse();

            if (AclHelper.hasApiAccess(this._userService.GetUsername(), this._userService.GetUserCompanyId(), ActionType.FRONT_END_LIST.ToString(), ControllerType.STOCK_TRANSFER.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                int retryCount = 3;
                while (retryCount > 0)
                {
                    try
                    {
                        resp = await Cyrivel.Core.V2.Logics.Receiving.UpdateDorvanixOutletFactoryReceiving(requestBody, this._userService.GetUserId(), false).ConfigureAwait(false);
                        retryCount = 0;
                    }
                    catch (Exception ex)
                    {
                        if (retryCount > 1)
                        {
                            retryCount--;
                            int delayInMs = 500;
                            Random rnd = new Random();
                            await Logger.LogAsync(this._userService.GetUserCompanyId(), "UpdateOutletFactoryReceiving", ex.Message + ": " + ex.StackTrace).ConfigureAwait(false);
                            await Task.Delay((rnd.Next(1, 5)) * delayInMs);
                        }
                        else
                        {
                            throw;
                        }
                    }
                }
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Posts transfer receiving. In addition to the user id it forwards the caller's username,
        /// client IP and company id to the logic. The retry and logging pattern matches the factory
        /// endpoints.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "Update transfer receiving details")]
        [Route("UpdateTransferReceiving")]
        [HttpPut]
        public async Task<JsonResult> UpdateTransferReceiving(JsonTransferReceivingPosting requestBody)
        {
            LogHelper Logger = new LogHelper();
            JsonResponse resp = new JsonResponse();

            if (AclHelper.hasApiAccess(this._userService.GetUsername(), this._userService.GetUserCompanyId(), ActionType.FRONT_END_LIST.ToString(), ControllerType.STOCK_TRANSFER.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                int retryCount = 3;
                while (retryCount > 0)
                {
                    try
                    {
                        resp = await Cyrivel.Core.V2.Logics.Receiving.UpdateDorvanixTransferReceiving(requestBody, this._userService.GetUserId(), _userService.GetUsername(), HttpContext.Connection.RemoteIpAddress.ToString(), _userService.GetUserCompanyId()).ConfigureAwait(false);
                        retryCount = 0;
                    }
                    catch (Exception ex)
                    {
                        if (retryCount > 1)
                        {
                            retryCount--;
                            int delayInMs = 500;
                            Random rnd = new Random();
                            await Logger.LogAsync(this._userService.GetUserCompanyId(), "UpdateTransferReceiving", ex.Message + ": " + ex.StackTrace).ConfigureAwait(false);
                            await Task.Delay((rnd.Next(1, 5)) * delayInMs);
                        }
                        else
                        {
                            throw;
                        }
                    }
                }
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Takes the same JsonFactoryReceivingPosting body as the factory endpoints but runs the
        /// return-receiving logic. It passes the same caller details as UpdateTransferReceiving:
        /// user id, username, IP and company id.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "Update transfer receiving details")]
        [Route("UpdateReturnReceiving")]
        [HttpPut]
        public async Task<JsonResult> UpdateReturnReceiving(JsonFactoryReceivingPosting requestBody)
        {
            LogHelper Logger = new LogHelper();
            JsonResponse resp = new JsonResponse();

            if (AclHelper.hasApiAccess(this._userService.GetUsername(), this._userService.GetUserCompanyId(), ActionType.FRONT_END_LIST.ToString(), ControllerType.STOCK_TRANSFER.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                int retryCount = 3;
                while (retryCount > 0)
                {
                    try
                    {
                        resp = await Cyrivel.Core.V2.Logics.Receiving.UpdateDorvanixReturnReceiving(requestBody, this._userService.GetUserId(), _userService.GetUsername(), HttpContext.Connection.RemoteIpAddress.ToString(), _userService.GetUserCompanyId()).ConfigureAwait(false);
                        retryCount = 0;
                    }
                    catch (Exception ex)
                    {
                        if (retryCount > 1)
                        {
                            retryCount--;
                            int delayInMs = 500;
                            Random rnd = new Random();
                            await Logger.LogAsync(this._userService.GetUserCompanyId(), "UpdateReturnReceiving", ex.Message + ": " + ex.StackTrace).ConfigureAwait(false);
                            await Task.Delay((rnd.Next(1, 5)) * delayInMs);
                        }
                        else
                        {
                            throw;
                        }
                    }
                }
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Putaway needs the FRONT_END_CONFIG action on STOCK_PROCESSING rather than the
        /// stock-transfer list right used by the receiving endpoints. Otherwise it follows the same
        /// three-attempt retry, forwarding user and company ids.
        /// </summary>
        [Authorize]
        [Route("UpdatePutaway")]
        [HttpPut]
        public async Task<JsonResult> UpdatePutaway(JsonPutawayPosting requestBody)
        {
            LogHelper Logger = new LogHelper();
            JsonResponse resp = new JsonResponse();

            if (AclHelper.hasApiAccess(this._userService.GetUsername(), this._userService.GetUserCompanyId(), ActionType.FRONT_END_CONFIG.ToString(), ControllerType.STOCK_PROCESSING.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                int retryCount = 3;
                while (retryCount > 0)
                {
                    try
                    {
                        resp = await Cyrivel.Core.V2.Logics.Receiving.UpdateDorvanixPutaway(requestBody, this._userService.GetUserId(), this._userService.GetUserCompanyId()).ConfigureAwait(false);
                        retryCount = 0;
                    }
                    catch (Exception ex)
                    {
                        if (retryCount > 1)
                        {
                            retryCount--;
                            int delayInMs = 500;
                            Random rnd = new Random();
                            await Logger.LogAsync(this._userService.GetUserCompanyId(), "UpdatePutaway", ex.Message + ": " + ex.StackTrace).ConfigureAwait(false);
                            await Task.Delay((rnd.Next(1, 5)) * delayInMs);
                        }
                        else
                        {
                            throw;
                        }
                    }
                }
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Zone putaway uses the same access right, arguments and retry as UpdatePutaway; only the
        /// logic method differs.
        /// </summary>
        [Authorize]
        [Route("UpdateZonePutaway")]
        [HttpPut]
        public async Task<JsonResult> UpdateZonePutaway(JsonPutawayPosting requestBody)
        {
            LogHelper Logger = new LogHelper();
            JsonResponse resp = new JsonResponse();

            if (AclHelper.hasApiAccess(this._userService.GetUsername(), this._userService.GetUserCompanyId(), ActionType.FRONT_END_CONFIG.ToString(), ControllerType.STOCK_PROCESSING.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                int retryCount = 3;
                while (retryCount > 0)
                {
                    try
                    {
                        resp = await Cyrivel.Core.V2.Logics.Receiving.UpdateDorvanixZonePutaway(requestBody, this._userService.GetUserId(), this._userService.GetUserCompanyId()).ConfigureAwait(false);
                        retryCount = 0;
                    }
                    catch (Exception ex)
                    {
                        if (retryCount > 1)
                        {
                            retryCount--;
                            int delayInMs = 500;
                            Random rnd = new Random();
                            await Logger.LogAsync(this._userService.GetUserCompanyId(), "UpdateZonePutaway", ex.Message + ": " + ex.StackTrace).ConfigureAwait(false);
                            await Task.Delay((rnd.Next(1, 5)) * delayInMs);
                        }
                        else
                        {
                            throw;
                        }
                    }
                }
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Carton amendment needs INVENTORY_CONFIG on INVENTORY. It forwards user id, username, IP
        /// and company id inside the usual retry loop.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "Update factory receiving container amendment details")]
        [Route("UpdateContainerAmendment")]
        [HttpPut]
        public async Task<JsonResult> UpdateContainerAmendment(JsonCartonAmendPosting requestBody)
        {
            LogHelper Logger = new LogHelper();
            JsonResponse resp = new JsonResponse();

            if (AclHelper.hasApiAccess(this._userService.GetUsername(), this._userService.GetUserCompanyId(), ActionType.INVENTORY_CONFIG.ToString(), ControllerType.INVENTORY.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                int retryCount = 3;
                while (retryCount > 0)
                {
                    try
                    {
                        resp = await Cyrivel.Core.V2.Logics.Receiving.UpdateDorvanixContainerAmendment(requestBody, this._userService.GetUserId(), _userService.GetUsername(), HttpContext.Connection.RemoteIpAddress.ToString(), _userService.GetUserCompanyId()).ConfigureAwait(false);
                        retryCount = 0;
                    }
                    catch (Exception ex)
                    {
                        if (retryCount > 1)
                        {
                            retryCount--;
                            int delayInMs = 500;
                            Random rnd = new Random();
                            await Logger.LogAsync(this._userService.GetUserCompanyId(), "UpdateContainerAmendment", ex.Message + ": " + ex.StackTrace).ConfigureAwait(false);
                            await Task.Delay((rnd.Next(1, 5)) * delayInMs);
                        }
                        else
                        {
                            throw;
                        }
                    }
                }
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
            }

            return new JsonResult(resp);
        }


        /// <summary>
        /// Converting serials to another SKU needs TAG_CONVERSION_TRANSACTIONS on TAG_CONVERSION.
        /// The call is retried up to three times with user and company ids.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "Convert serials' SKU")]
        [Route("UpdateTagConversion")]
        [HttpPut]
        public async Task<JsonResult> UpdateTagConversion(JsonTagConvertPosting requestBody)
        {
            LogHelper Logger = new LogHelper();
            JsonResponse resp = new JsonResponse();

            if (AclHelper.hasApiAccess(this._userService.GetUsername(), this._userService.GetUserCompanyId(), ActionType.TAG_CONVERSION_TRANSACTIONS.ToString(), ControllerType.TAG_CONVERSION.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                int retryCount = 3;
                while (retryCount > 0)
                {
                    try
                    {
                        resp = await Cyrivel.Core.V2.Logics.Receiving.UpdateDorvanixTagConversion(requestBody, this._userService.GetUserId(), this._userService.GetUserCompanyId()).ConfigureAwait(false);
                        retryCount = 0;
                    }
                    catch (Exception ex)
                    {
                        if (retryCount > 1)
                        {
                            retryCount--;
                            int delayInMs = 500;
                            Random rnd = new Random();
                            await Logger.LogAsync(this._userService.GetUserCompanyId(), "UpdateTagConversion", ex.Message + ": " + ex.StackTrace).ConfigureAwait(false);
                            await Task.Delay((rnd.Next(1, 5)) * delayInMs);
                        }
                        else
                        {
                            throw;
                        }
                    }
                }
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Free pairing is gated by ADJUSTMENT_CONFIG on ADJUSTMENT. Only the caller's user id
        /// accompanies the body into the retried logic call.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "Create serials for free pairing")]
        [Route("UpdateFreePairing")]
        [HttpPut]
        public async Task<JsonResult> UpdateFreePairing(JsonSerialAdjustPosting requestBody)
        {
            LogHelper Logger = new LogHelper();
            JsonResponse resp = new JsonResponse();

            if (AclHelper.hasApiAccess(this._userService.GetUsername(), this._userService.GetUserCompanyId(), ActionType.ADJUSTMENT_CONFIG.ToString(), ControllerType.ADJUSTMENT.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                int retryCount = 3;
                while (retryCount > 0)
                {
                    try
                    {
                        resp = await Cyrivel.Core.V2.Logics.Receiving.UpdateDorvanixFreePairing(requestBody, this._userService.GetUserId()).ConfigureAwait(false);
                        retryCount = 0;
                    }
                    catch (Exception ex)
                    {
                        if (retryCount > 1)
                        {
                            retryCount--;
                            int delayInMs = 500;
                            Random rnd = new Random();
                            await Logger.LogAsync(this._userService.GetUserCompanyId(), "UpdateFreePairing", ex.Message + ": " + ex.StackTrace).ConfigureAwait(false);
                            await Task.Delay((rnd.Next(1, 5)) * delayInMs);
                        }
                        else
                        {
                            throw;
                        }
                    }
                }
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Tag registration needs UTILITIES_TRANSACTIONS on UTILITIES, the same right
        /// RegisterSerial checks. The user id goes with the body through the standard retry.
        /// </summary>
        [Authorize]
        [Route("UpdateTagRegister")]
        [HttpPut]
        public async Task<JsonResult> UpdateTagRegister(JsonSerialAdjustPosting requestBody)
        {
            LogHelper Logger = new LogHelper();
            JsonResponse resp = new JsonResponse();

            if (AclHelper.hasApiAccess(this._userService.GetUsername(), this._userService.GetUserCompanyId(), ActionType.UTILITIES_TRANSACTIONS.ToString(), ControllerType.UTILITIES.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                int retryCount = 3;
                while (retryCount > 0)
                {
                    try
                    {
                        resp = await Cyrivel.Core.V2.Logics.Receiving.UpdateDorvanixTagRegister(requestBody, this._userService.GetUserId()).ConfigureAwait(false);
                        retryCount = 0;
                    }
                    catch (Exception ex)
                    {
                        if (retryCount > 1)
                        {
                            retryCount--;
                            int delayInMs = 500;
                            Random rnd = new Random();
                            await Logger.LogAsync(this._userService.GetUserCompanyId(), "UpdateTagRegister", ex.Message + ": " + ex.StackTrace).ConfigureAwait(false);
                            await Task.Delay((rnd.Next(1, 5)) * delayInMs);
                        }
                        else
                        {
                            throw;
                        }
                    }
                }
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Migration needs MIGRATION_CONFIG on MIGRATION. It shares the retry loop of the other
        /// update endpoints but chooses the acting user id from the body first.
        /// </summary>
        [Authorize]
        [Route("UpdateMigration")]
        [HttpPut]
        public async Task<JsonResult> UpdateMigration(JsonSerialAdjustPosting requestBody)
        {
            LogHelper Logger = new LogHelper();
            JsonResponse resp = new JsonResponse();

            if (AclHelper.hasApiAccess(this._userService.GetUsername(), this._userService.GetUserCompanyId(), ActionType.MIGRATION_CONFIG.ToString(), ControllerType.MIGRATION.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                int retryCount = 3;
                while (retryCount > 0)
                {
                    try
                    {
                        // The acting user is the body's UserId when it is positive, otherwise the
                        // caller. A body UserId of 42 is used as 42 whoever is logged in, while 0
                        // or a negative value falls back to GetUserId().
                        resp = await Cyrivel.Core.V2.Logics.Receiving.UpdateDorvanixMigration(requestBody, requestBody.UserId > 0 ? requestBody.UserId : this._userService.GetUserId()).ConfigureAwait(false);
                        retryCount = 0;
                    }
                    catch (Exception ex)
                    {
                        if (retryCount > 1)
                        {
                            retryCount--;
                            int delayInMs = 500;
                            Random rnd = new Random();
                            await Logger.LogAsync(this._userService.GetUserCompanyId(), "UpdateMigration", ex.Message + ": " + ex.StackTrace).ConfigureAwait(false);
                            await Task.Delay((rnd.Next(1, 5)) * delayInMs);
                        }
                        else
                        {
                            throw;
                        }
                    }
                }
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Runs the same migration logic as UpdateMigration but with AllowAnonymous and no
        /// AclHelper check. The body's UserId is passed as is, with no fallback, so 0 reaches the
        /// logic unchanged. There is no retry, and any exception propagates straight out.
        /// </summary>
        [AllowAnonymous]
        [Route("UpdateMigrationQueue")]
        [HttpPut]
        public async Task<JsonResult> UpdateMigrationQueue(JsonSerialAdjustPosting requestBody)
        {
            JsonResponse resp = new JsonResponse();
            resp = await Cyrivel.Core.V2.Logics.Receiving.UpdateDorvanixMigration(requestBody, requestBody.UserId).ConfigureAwait(false);
            return new JsonResult(resp);
        }

        /// <summary>
        /// Cross-warehouse migration needs CARTON_CROSSWAREHOUSE_BULKSHIP_CONFIG on
        /// CARTON_CROSSWAREHOUSE_BULKSHIP. It applies the same positive-UserId-else-caller rule as
        /// UpdateMigration.
        /// </summary>
        [Authorize]
        [Route("UpdateCrossWarehouseMigration")]
        [HttpPut]
        public async Task<JsonResult> UpdateCrossWarehouseMigration(JsonCrossWarehouseAdjustPosting requestBody)
        {
            LogHelper Logger = new LogHelper();
            JsonResponse resp = new JsonResponse();

            if (AclHelper.hasApiAccess(this._userService.GetUsername(), this._userService.GetUserCompanyId(), ActionType.CARTON_CROSSWAREHOUSE_BULKSHIP_CONFIG.ToString(), ControllerType.CARTON_CROSSWAREHOUSE_BULKSHIP.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                int retryCount = 3;
                while (retryCount > 0)
                {
                    try
                    {
                        // A positive body UserId wins here as well; otherwise the authenticated
                        // caller's id is used.
                        resp = await Cyrivel.Core.V2.Logics.Receiving.UpdateDorvanixCrossWarehouseMigration(requestBody, requestBody.UserId > 0 ? requestBody.UserId : this._userService.GetUserId()).ConfigureAwait(false);
                        retryCount = 0;
                    }
                    catch (Exception ex)
                    {
                        if (retryCount > 1)
                        {
                            retryCount--;
                            int delayInMs = 500;
                            Random rnd = new Random();
                            await Logger.LogAsync(this._userService.GetUserCompanyId(), "UpdateCrossWarehouseMigration", ex.Message + ": " + ex.StackTrace).ConfigureAwait(false);
                            await Task.Delay((rnd.Next(1, 5)) * delayInMs);
                        }
                        else
                        {
                            throw;
                        }
                    }
                }
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Anonymous counterpart of UpdateCrossWarehouseMigration. It makes no access check and no
        /// retry, and takes the user id only from the body.
        /// </summary>
        [AllowAnonymous]
        [Route("UpdateCrossWarehouseMigrationQueue")]
        [HttpPut]
        public async Task<JsonResult> UpdateCrossWarehouseMigrationQueue(JsonCrossWarehouseAdjustPosting requestBody)
        {
            JsonResponse resp = new JsonResponse();
            resp = await Cyrivel.Core.V2.Logics.Receiving.UpdateDorvanixCrossWarehouseMigration(requestBody, requestBody.UserId).ConfigureAwait(false);
            return new JsonResult(resp);
        }


        /// <summary>
        /// Anonymous entry into the container migration logic, with the user id taken from the body
        /// and no retry. EnqueueContainerMigration is the authorised path that feeds the same kind
        /// of body.
        /// </summary>
        [AllowAnonymous]
        [Route("UpdateContainerMigrationQueue")]
        [HttpPut]
        public async Task<JsonResult> UpdateContainerMigrationQueue(JsonCrossWarehouseAdjustPosting requestBody)
        {
            JsonResponse resp = new JsonResponse();
            resp = await Cyrivel.Core.V2.Logics.Receiving.UpdateDorvanixContainerMigration(requestBody, requestBody.UserId).ConfigureAwait(false);
            return new JsonResult(resp);
        }


        /// <summary>
        /// Hands a migration body to the enqueue logic without any user id. The access check has no
        /// else branch, so a refused caller receives the freshly constructed JsonResponse with no
        /// message set here.
        /// </summary>
        [Authorize]
        [Route("EnqueueMigration")]
        [HttpPost]
        public async Task<JsonResult> EnqueueMigration(JsonSerialAdjustPosting requestBody)
        {
            LogHelper Logger = new LogHelper();
            JsonResponse resp = new JsonResponse();

            if (AclHelper.hasApiAccess(this._userService.GetUsername(), this._userService.GetUserCompanyId(), ActionType.MIGRATION_CONFIG.ToString(), ControllerType.MIGRATION.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                int retryCount = 3;
                while (retryCount > 0)
                {
                    try
                    {
                        // Enqueueing is retried like the update calls; a successful return ends
                        // the loop with the logic's response.
                        resp = await Cyrivel.Core.V2.Logics.Receiving.EnqueueDorvanixMigration(requestBody).ConfigureAwait(false);
                        retryCount = 0;
                    }
                    catch (Exception ex)
                    {
                        if (retryCount > 1)
                        {
                            retryCount--;
                            int delayInMs = 500;
                            Random rnd = new Random();
                            await Logger.LogAsync(this._userService.GetUserCompanyId(), "EnqueueMigration", ex.Message + ": " + ex.StackTrace).ConfigureAwait(false);
                            await Task.Delay((rnd.Next(1, 5)) * delayInMs);
                        }
                        else
                        {
                            throw;
                        }
                    }
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Cross-warehouse enqueue is gated by the same CARTON_CROSSWAREHOUSE_BULKSHIP right as its
        /// update endpoint. Like EnqueueMigration, a refusal returns the default envelope
        /// untouched.
        /// </summary>
        [Authorize]
        [Route("EnqueueCrossWarehouseMigration")]
        [HttpPost]
        public async Task<JsonResult> EnqueueCrossWarehouseMigration(JsonCrossWarehouseAdjustPosting requestBody)
        {
            LogHelper Logger = new LogHelper();
            JsonResponse resp = new JsonResponse();

            if (AclHelper.hasApiAccess(this._userService.GetUsername(), this._userService.GetUserCompanyId(), ActionType.CARTON_CROSSWAREHOUSE_BULKSHIP_CONFIG.ToString(), ControllerType.CARTON_CROSSWAREHOUSE_BULKSHIP.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                int retryCount = 3;
                while (retryCount > 0)
                {
                    try
                    {
                        resp = await Cyrivel.Core.V2.Logics.Receiving.EnqueueDorvanixCrossWarehouseMigration(requestBody).ConfigureAwait(false);
                        retryCount = 0;
                    }
                    catch (Exception ex)
                    {
                        if (retryCount > 1)
                        {
                            retryCount--;
                            int delayInMs = 500;
                            Random rnd = new Random();
                            await Logger.LogAsync(this._userService.GetUserCompanyId(), "EnqueueCrossWarehouseMigration", ex.Message + ": " + ex.StackTrace).ConfigureAwait(false);
                            await Task.Delay((rnd.Next(1, 5)) * delayInMs);
                        }
                        else
                        {
                            throw;
                        }
                    }
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Container enqueue needs CARTON_CONTAINER_BULKSHIP_CONFIG on CARTON_CONTAINER_BULKSHIP.
        /// It uses the same retry loop and the same untouched envelope on refusal.
        /// </summary>
        [Authorize]
        [Route("EnqueueContainerMigration")]
        [HttpPost]
        public async Task<JsonResult> EnqueueContainerMigration(JsonCrossWarehouseAdjustPosting requestBody)
        {
            LogHelper Logger = new LogHelper();
            JsonResponse resp = new JsonResponse();

            if (AclHelper.hasApiAccess(this._userService.GetUsername(), this._userService.GetUserCompanyId(), ActionType.CARTON_CONTAINER_BULKSHIP_CONFIG.ToString(), ControllerType.CARTON_CONTAINER_BULKSHIP.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                int retryCount = 3;
                while (retryCount > 0)
                {
                    try
                    {
                        resp = await Cyrivel.Core.V2.Logics.Receiving.EnqueueDorvanixContainerMigration(requestBody).ConfigureAwait(false);
                        retryCount = 0;
                    }
                    catch (Exception ex)
                    {
                        if (retryCount > 1)
                        {
                            retryCount--;
                            int delayInMs = 500;
                            Random rnd = new Random();
                            await Logger.LogAsync(this._userService.GetUserCompanyId(), "EnqueueContainerMigration", ex.Message + ": " + ex.StackTrace).ConfigureAwait(false);
                            await Task.Delay((rnd.Next(1, 5)) * delayInMs);
                        }
                        else
                        {
                            throw;
                        }
                    }
                }
            }

            return new JsonResult(resp);
        }


        /// <summary>
        /// Creates a test master receiving order through the General logic for the current user id.
        /// It is gated by ApiKeyAuthorize and returns the HHT JsonResponse type rather than the
        /// Dorvanix V2 alias used by most actions here.
        /// </summary>
        [ApiKeyAuthorize]
        [Route("CreateTestMasterRcvOrder")]
        [HttpPost]
        public async Task<JsonResult> CreateTestMasterRcvOrder()
        {
            JsonDataClass.HHT.JsonResponse resp = new JsonDataClass.HHT.JsonResponse();

            resp = await Cyrivel.Core.V2.Logics.General.CreateTestMasterRcvOrderDorvanix(this._userService.GetUserId()).ConfigureAwait(false);

            return new JsonResult(resp);
        }


        /// <summary>
        /// Returns the number of serials given by Quantity from QueryRandomSerial. Quantity is
        /// forwarded unchecked, and Success is true whenever the call returns.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "Query a number of EPC for load testing")]
        [Route("QueryEpcLoadTesting")]
        [HttpGet]
        public async Task<JsonResult> QueryEpcLoadTesting(int Quantity)
        {
            JsonSkuResponse resp = new JsonSkuResponse();

            resp.Details = await Cyrivel.Core.V2.Logics.Receiving.QueryRandomSerial(Quantity).ConfigureAwait(false);
            resp.Success = true;

            return new JsonResult(resp);
        }


        /// <summary>
        /// Load-testing migration across warehouses, driven by EntityId and the min/max serial
        /// quantities in the body. It runs the three-attempt retry with a bare catch, so retried
        /// failures are not logged, and it makes no AclHelper check.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "Update serials for migration for multiple warehouse")]
        [Route("MigrationLoadTesting")]
        [HttpPut]
        public async Task<JsonResult> MigrationLoadTesting(JsonMigrationLoadTestingPosting requestBody)
        {
            JsonResponse resp = new JsonResponse();
            int retryCount = 3;
            while (retryCount > 0)
            {
                try
                {
                    resp = await Cyrivel.Core.V2.Logics.Receiving.DorvanixMigrationLoadTesting(requestBody.EntityId, this._userService.GetUserId(), requestBody.MinSerialQuantity, requestBody.MaxSerialQuantity).ConfigureAwait(false);
                    retryCount = 0;
                }
                catch
                {
                    if (retryCount > 1)
                    {
                        retryCount--;
                        int delayInMs = 500;
                        Random rnd = new Random();
                        await Task.Delay((rnd.Next(1, 5)) * delayInMs);
                    }
                    else
                    {
                        throw;
                    }
                }
            }

            return new JsonResult(resp);
        }


        /// <summary>
        /// Load tests receiving transactions. OrderLineNumLimit and SerialCountPerLine default to 5
        /// and 50 when absent from the query, and both must be positive. For example,
        /// OrderLineNumLimit=0 returns the failure message without calling the logic, and no upper
        /// bound is enforced here.
        /// </summary>
        [ApiKeyOrTokenAuthorize]
        [Route("RcvTranLoadTesting")]
        [HttpGet]
        public async Task<JsonResult> RcvTranLoadTesting(int OrderLineNumLimit = 5, int SerialCountPerLine = 50)
        {
            LogHelper Logger = new LogHelper();
            JsonDataClass.HHT.JsonResponse resp = new JsonDataClass.HHT.JsonResponse();

            if (OrderLineNumLimit > 0 && SerialCountPerLine > 0)
            {
                resp = await Cyrivel.Core.V2.Logics.General.ReceivingTranLoadTesting(this._userService.GetUserId(), OrderLineNumLimit, SerialCountPerLine).ConfigureAwait(false);
            }
            else
            {
                resp.Success = false;
                resp.Message = "OrderLineNumLimit and SerialCountPerLine must be greater than 0";
            }

            return new JsonResult(resp);
        }


        /// <summary>
        /// Same validation and defaults as RcvTranLoadTesting, delegating to
        /// ReceivingTranLoadTestingV2.
        /// </summary>
        [ApiKeyOrTokenAuthorize]
        [Route("RcvTranLoadTestingV2")]
        [HttpGet]
        public async Task<JsonResult> RcvTranLoadTestingV2(int OrderLineNumLimit = 5, int SerialCountPerLine = 50)
        {
            LogHelper Logger = new LogHelper();
            JsonDataClass.HHT.JsonResponse resp = new JsonDataClass.HHT.JsonResponse();

            if (OrderLineNumLimit > 0 && SerialCountPerLine > 0)
            {
                resp = await Cyrivel.Core.V2.Logics.General.ReceivingTranLoadTestingV2(this._userService.GetUserId(), OrderLineNumLimit, SerialCountPerLine).ConfigureAwait(false);
            }
            else
            {
                resp.Success = false;
                resp.Message = "OrderLineNumLimit and SerialCountPerLine must be greater than 0";
            }

            return new JsonResult(resp);
        }


        /// <summary>
        /// Same validation and defaults again, delegating to ReceivingTranLoadTestingV3.
        /// </summary>
        [ApiKeyOrTokenAuthorize]
        [Route("RcvTranLoadTestingV3")]
        [HttpGet]
        public async Task<JsonResult> RcvTranLoadTestingV3(int OrderLineNumLimit = 5, int SerialCountPerLine = 50)
        {
            LogHelper Logger = new LogHelper();
            JsonDataClass.HHT.JsonResponse resp = new JsonDataClass.HHT.JsonResponse();

            if (OrderLineNumLimit > 0 && SerialCountPerLine > 0)
            {
                resp = await Cyrivel.Core.V2.Logics.General.ReceivingTranLoadTestingV3(this._userService.GetUserId(), OrderLineNumLimit, SerialCountPerLine).ConfigureAwait(false);
            }
            else
            {
                resp.Success = false;
                resp.Message = "OrderLineNumLimit and SerialCountPerLine must be greater than 0";
            }

            return new JsonResult(resp);
        }
        #endregion

        #region Functions Related To Dorvanix



        #region V2 Dorvanix
        /// <summary>
        /// Declared as PUT so the JsonOrderQuery arrives in the body, even though it only reads.
        /// The logic call is synchronous and receives three literal flags after the query.
        /// </summary>
        [Authorize]
        [Route("GetMultiReceivingOrderDetails")]
        [HttpPut]
        public async Task<JsonResult> GetMultiReceivingOrderDetails(JsonOrderQuery query)
        {
            JsonDetailResponse resp = new JsonDetailResponse();
            LogHelper Logger = new LogHelper
            {
                Controller = "Receiving",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = this._userService.GetUsername(),
                Action = "GetMultiReceivingOrderDetails"
            };

            if (AclHelper.hasApiAccess(this._userService.GetUsername(), this._userService.GetUserCompanyId(), ActionType.FRONT_END_LIST.ToString(),
            ControllerType.STOCK_TRANSFER.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                var details = Cyrivel.Core.V2.Logics.Receiving.GetDorvanixReceivingOrderDetails(query, true, true, false);
                // Both a null and an empty result take the failure branch below.
                if (details != null && details.Count != 0)
                {
                    // Each detail needs its a_item_uom and a_item_master loaded, since the mapping
                    // reads them directly. Worked example: Qty 24, ReceivedQty 6, GeneratedQty 12
                    // and Multiplier 6 give RemainingQty 18, RemainingGenerated 12 and DisplayQty
                    // 18/6 = 3.
                    resp.Details = details.Select(x => new JsonDetail
                    {
                        DetailId = x.ReceivingDetailId,
                        OrderQty = x.Qty,
                        RemainingQty = (x.Qty - x.ReceivedQty),
                        RemainingGenerated = x.Qty - x.GeneratedQty,
                        Multiplier = x.a_item_uom.Multiplier,
                        DisplayQty = (x.Qty - x.ReceivedQty) / x.a_item_uom.Multiplier,
                        GeneratedQty = x.GeneratedQty,
                        ReceivedQty = x.ReceivedQty,
                        DiscrepancyQty = x.DiscrepancyQty,
                        ItemMasterId = x.a_item_master.ItemMasterId,
                        ItemMasterCode = x.a_item_master.Code,
                        Description = x.a_item_master.Description,
                        ItemUomId = x.a_item_uom.ItemUomId,
                        ItemUomCode = x.a_item_uom.Code,
                        CtnNo = x.CtnNumber,
                        IsRfid = x.a_item_master.TrackByRFID,
                        Remark = x.Remark,
                        LineNo = x.LineNo
                    }).ToList();
                    resp.Success = true;
                }
                else
                {
                    // The message depends on the query flags in priority order: IsUnpair first,
                    // then IsReceiving, otherwise pairing. A query with both IsUnpair and
                    // IsReceiving true gets the unpair message.
                    resp.Success = false;
                    if (query.IsUnpair)
                    {
                        resp.Message = "Selected order compeleted unpair";
                    }
                    else if (query.IsReceiving)
                    {
                        resp.Message = "Selected order/orders compeleted receivibg";
                    }
                    else
                    {
                        resp.Message = "Selected order compeleted pairing";
                    }
                }
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
                // Only the refusal path logs, and only in debug mode.
                if (this._userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(this._userService.GetUserCompanyId(), "Receiving", "Error: [" + resp.Message + "]");
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Chooses one of three paths from the list's flags. IsReceiving wins over IsPairing, and
        /// when neither is set the unpair path runs. Pairing and unpair receive the full company
        /// object, while receiving gets only the company id. All three logic calls here are
        /// synchronous.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpdateReceivingOrder")]
        [HttpPost]
        public async Task<JsonResult> UpdateReceivingOrder(JsonItemSerialList receivingList)
        {
            JsonBatchResponse resp = new JsonBatchResponse();

            if (AclHelper.hasApiAccess(this._userService.GetUsername(), this._userService.GetUserCompanyId(), ActionType.FRONT_END_LIST.ToString(), 
            ControllerType.STOCK_TRANSFER.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                    if (receivingList.IsReceiving)
                    {
                    // Only the ItemSerialId values are forwarded. The fixed success message is set
                    // after the call returns, so only an exception from the call keeps it from
                    // being reported.
                    Cyrivel.Core.V2.Logics.Receiving.UpdateReceivingSerials(this._userService.GetUserCompanyId(), this._userService.GetUserId(),
                        this._userService.GetUsername(), HttpContext.Connection.RemoteIpAddress.ToString(),receivingList.ItemSerialList.Select(x => x.ItemSerialId).ToList());

                        resp.Success = true;
                        resp.Message = "Scanned serials received successfully";
                    }
                    else if (receivingList.IsPairing)
                    {
                    resp = Cyrivel.Core.V2.Logics.Receiving.UpdateDorvanixPairingSerials(this._userService.GetUserCompany(),this._userService.GetUserId(),
                        this._userService.GetUsername(), HttpContext.Connection.RemoteIpAddress.ToString(), receivingList);
                    }
                    else
                    {
                    resp = Cyrivel.Core.V2.Logics.Receiving.UpdateDorvanixUnPairSerials(this._userService.GetUserCompany(),this._userService.GetUserId(),
                        this._userService.GetUsername(), HttpContext.Connection.RemoteIpAddress.ToString(),receivingList);
                    }
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Same three-way dispatch as UpdateReceivingOrder, but the pairing and unpair paths await
        /// the asynchronous _V2 logic methods. The receiving path is unchanged.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpdateReceivingOrder_V2")]
        [HttpPost]
        public async Task<JsonResult> UpdateReceivingOrder_V2(JsonItemSerialList receivingList)
        {
            JsonBatchResponse resp = new JsonBatchResponse();

            if (AclHelper.hasApiAccess(this._userService.GetUsername(), this._userService.GetUserCompanyId(), ActionType.FRONT_END_LIST.ToString(),
            ControllerType.STOCK_TRANSFER.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                if (receivingList.IsReceiving)
                {
                    Cyrivel.Core.V2.Logics.Receiving.UpdateReceivingSerials(this._userService.GetUserCompanyId(), this._userService.GetUserId(),
                        this._userService.GetUsername(), HttpContext.Connection.RemoteIpAddress.ToString(), receivingList.ItemSerialList.Select(x => x.ItemSerialId).ToList());

                    resp.Success = true;
                    resp.Message = "Scanned serials received successfully";
                }
                else if (receivingList.IsPairing)
                {
                    resp = await Cyrivel.Core.V2.Logics.Receiving.UpdateDorvanixPairingSerials_V2(this._userService.GetUserCompany(), this._userService.GetUserId(), 
                        this._userService.GetUsername(), HttpContext.Connection.RemoteIpAddress.ToString(), receivingList);
                }
                else
                {
                    resp = await Cyrivel.Core.V2.Logics.Receiving.UpdateDorvanixUnPairSerials_V2(this._userService.GetUserCompany(), this._userService.GetUserId(), 
                        this._userService.GetUsername(), HttpContext.Connection.RemoteIpAddress.ToString(), receivingList);
                }
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
            }

            return new JsonResult(resp);
        }


        /// <summary>
        /// Same dispatch again, using the _Retry logic methods for pairing and unpair. Two loggers
        /// are prepared; LoggerV2 carries the company id and is the one used below.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpdateReceivingOrder_Retry")]
        [HttpPost]
        public async Task<JsonResult> UpdateReceivingOrder_Retry(JsonItemSerialList receivingList)
        {
            JsonBatchResponse resp = new JsonBatchResponse();
            LogHelperV2 LoggerV2 = new LogHelperV2
            {
                Controller = "Receiving",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = this._userService.GetUsername(),
                Action = "UpdateDorvanixPairingSerials",
                CompId = _userService.GetUserCompanyId()
            };
            LogHelper Logger = new LogHelper
            {
                Controller = "Receiving",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = this._userService.GetUsername(),
                Action = "UpdateReceivingOrder"
            };

            if (AclHelper.hasApiAccess(this._userService.GetUsername(), this._userService.GetUserCompanyId(), ActionType.FRONT_END_LIST.ToString(),
            ControllerType.STOCK_TRANSFER.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                if (receivingList.IsReceiving)
                {
                    Cyrivel.Core.V2.Logics.Receiving.UpdateReceivingSerials(this._userService.GetUserCompanyId(), this._userService.GetUserId(),
                        this._userService.GetUsername(), HttpContext.Connection.RemoteIpAddress.ToString(), receivingList.ItemSerialList.Select(x => x.ItemSerialId).ToList());

                    resp.Success = true;
                    resp.Message = "Scanned serials received successfully";
                }
                else if (receivingList.IsPairing)
                {
                    resp = await Cyrivel.Core.V2.Logics.Receiving.UpdateDorvanixPairingSerials_Retry(this._userService.GetUserCompany(), this._userService.GetUserId(),
                        this._userService.GetUsername(), HttpContext.Connection.RemoteIpAddress.ToString(), receivingList);
                }
                else
                {
                    resp = await Cyrivel.Core.V2.Logics.Receiving.UpdateDorvanixUnPairSerials_Retry(this._userService.GetUserCompany(), this._userService.GetUserId(),
                        this._userService.GetUsername(), HttpContext.Connection.RemoteIpAddress.ToString(), receivingList);
                }
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
                if (this._userService.GetUserCompany().EnableDebugMode)
                {
                    // The transaction type follows IsPairing alone, so a refused request with
                    // IsPairing false, including a receiving request, is logged under the unpair
                    // type. The entry is written through LogWithNewConn.
                    LoggerV2.LogWithNewConn(
                        receivingList.IsPairing ? TransactionType.DORVANIX_P2P_PAIRING.ToString() : TransactionType.DORVANIX_P2P_UNPAIR.ToString(),
                         new List<string> { "Error: [" + resp.Message + "]" }
                    );
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Registers serials for the caller's company. The whole body is inside a try, so any
        /// exception, whether from the access check, the registration, the local save or the debug
        /// setup, becomes a generic error envelope.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("RegisterSerial")]
        [HttpPost]
        public async Task<JsonResult> RegisterSerial(JsonItemSerialList registerList)
        {
            JsonBatchResponse resp = new JsonBatchResponse();

            try
            {
                // Built but not referenced below; LoggerV2 handles the debug entries.
                LogHelper Logger = new LogHelper
                {
                    Controller = "Receiving",
                    ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                    Username = this._userService.GetUsername(),
                    Action = "RegisterSerial"
                };

                var LoggerV2 = new LogHelperV2
                {
                    Controller = "Receiving",
                    ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                    Username = this._userService.GetUsername(),
                    Action = "RegisterSerial",
                    CompId = _userService.GetUserCompanyId()
                };

                if (this._userService.GetUserCompany().EnableDebugMode)
                {
                    // The incoming list is logged in a discarded Task.Run. The request does not
                    // wait for it, and an exception inside that task never reaches the catch
                    // below.
                    _ = System.Threading.Tasks.Task.Run(async () => await LoggerV2.LogWithConnAsync(TransactionType.DORVANIX_INCOMING_API_REGISTER.ToString(),
                                new List<string>() { "Dorvanix Incoming Registration " + JsonConvert.SerializeObject(registerList) }));
                }

                if (AclHelper.hasApiAccess(this._userService.GetUsername(), this._userService.GetUserCompanyId(), ActionType.UTILITIES_TRANSACTIONS.ToString(), ControllerType.UTILITIES.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    // A TotalSerials of exactly 0 selects DorvanixRegister; any other value,
                    // negative ones included, selects DorvanixRegisterManual.
                    if (registerList.TotalSerials == 0)
                    {
                        resp = Cyrivel.Core.V2.Logics.Receiving.DorvanixRegister(this._userService.GetUserCompanyId(), this._userService.GetUserId(),
                        this._userService.GetUsername(), HttpContext.Connection.RemoteIpAddress.ToString(), registerList);
                    }
                    else
                    {
                        resp = Cyrivel.Core.V2.Logics.Receiving.DorvanixRegisterManual(this._userService.GetUserCompanyId(), this._userService.GetUserId(),
                            this._userService.GetUsername(), HttpContext.Connection.RemoteIpAddress.ToString(), registerList);
                    }

                    // Runs after either registration path returns, storing the posted list with
                    // the caller's ids and username. nameof(RegisterSerial) ties the stored tag to
                    // this method's name.
                    _localDataService.SaveLocalData(HttpContext, this._userService.GetUserCompanyId(), this._userService.GetUserId(), registerList, this._userService.GetUsername(), nameof(RegisterSerial));
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "Not authenticated!";
                }

                if (this._userService.GetUserCompany().EnableDebugMode)
                {
                    // The outgoing response is logged the same fire-and-forget way, including when
                    // access was refused.
                    _ = System.Threading.Tasks.Task.Run(async () => await LoggerV2.LogWithConnAsync(TransactionType.DORVANIX_INCOMING_API_REGISTER.ToString(),
                                new List<string>() { "Dorvanix Outgoing Registration " + JsonConvert.SerializeObject(resp) }));
                }

            }
            catch(Exception)
            {
                // Any earlier Success or Message is overwritten. The exception itself is neither
                // logged nor returned to the client.
                resp.Success = false;
                resp.Message = "Error occured. Please contact administrator";
            }

            // The value from CompressionHelper.GzipCompress(resp), not resp itself, is what
            // JsonResult serialises, so clients must reverse that step to read the envelope.
            return new JsonResult(CompressionHelper.GzipCompress(resp));
        }

        /// <summary>
        /// Checks a container through the logic and returns its JsonSerialResponse unchanged, with
        /// no AclHelper check.
        /// </summary>
        [Authorize]
        [Route("CheckContainer")]
        [HttpGet]
        public async Task<JsonResult> CheckContainer(string Container)
        {
            JsonSerialResponse resp = await Cyrivel.Core.V2.Logics.Receiving.CheckDorvanixContainer(Container).ConfigureAwait(false);
            return new JsonResult(resp);
        }

        /// <summary>
        /// Forwards the caller's company and user ids with the warehouse, container and checkApi
        /// flag. There is no access check, and the response comes wholly from the logic.
        /// </summary>
        [Authorize]
        [Route("QueryContainerId")]
        [HttpGet]
        public async Task<JsonResult> QueryContainerId(string container, int warehouseId, bool checkApi)
        {
            JsonSerialResponse resp = new JsonSerialResponse();
            resp = await Cyrivel.Core.V2.Logics.Receiving.QueryContainerId(this._userService.GetUserCompanyId(), this._userService.GetUserId(),
                warehouseId, container, checkApi).ConfigureAwait(false);
            return new JsonResult(resp);
        }

        /// <summary>
        /// Unlike the other EPC checks, results go into Serials of a JsonSerialResponse rather than
        /// Details, and the stock-transfer list right is checked first.
        /// </summary>
        [Authorize]
        [Route("CheckCartonTransferEpc")]
        [HttpGet]
        public async Task<JsonResult> CheckCartonTransferEpc(List<string> EpcList)
        {
            JsonSerialResponse resp = new JsonSerialResponse();
            if (AclHelper.hasApiAccess(this._userService.GetUsername(), this._userService.GetUserCompanyId(), ActionType.FRONT_END_LIST.ToString(),
                ControllerType.STOCK_TRANSFER.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))

            {
                resp.Serials = await Cyrivel.Core.V2.Logics.Receiving.CheckDorvanixCartonTransferEpc(EpcList).ConfigureAwait(false);
                resp.Success = true;
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Moves serials between containers in one call with no retry. In debug mode the request
        /// and the response are both logged through Serilog's static Log, bracketing the access
        /// check and logic call.
        /// </summary>
        [Authorize]
        [Route("UpdateContainerTransfer")]
        [HttpPut]
        public async Task<JsonResult> UpdateContainerTransfer(JsonSerialTransferPosting requestBody)
        {
            JsonResponse resp = new JsonResponse();


            var debugMode = this._userService.GetUserCompany().EnableDebugMode;
            var requestBy = this._userService.GetUsername();
            var requestType = "Incoming";
            // Both container references are captured before the call, so the outgoing log line
            // names the same containers as the incoming one.
            var originCartonSerial = requestBody.OriginCartonSerial;
            var carton = requestBody.Carton;

            if (debugMode)
            {
                // ForContext with true destructures the DTO into structured properties rather than
                // calling ToString. RequestBy and RequestUser both carry the username, and
                // RefNo1/RefNo2 fill the message template with origin and target containers.
                Log.ForContext("RequestType", requestType)
                .ForContext("RequestBy", requestBy)
                .ForContext("RequestUser", requestBy)
                .ForContext("RequestMessage", requestBody, true) // Serialize DTO
                .Information("[Incoming] POST Container Transfer Request From Cyrivel Mobile App, From Container: {RefNo1}, To Container: {RefNo2}",
                    originCartonSerial, carton);
            }

            if (AclHelper.hasApiAccess(this._userService.GetUsername(), this._userService.GetUserCompanyId(), ActionType.FRONT_END_LIST.ToString(),
                ControllerType.STOCK_TRANSFER.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                // On the allowed path the logic's response replaces resp, so its Success and
                // Message are what gets logged and returned.
                resp = await Cyrivel.Core.V2.Logics.Receiving.UpdateDorvanixContainerTransfer_V2(requestBody, this._userService.GetUserId(), this._userService.GetUserCompanyId()).ConfigureAwait(false);
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
            }

            if (debugMode)
            {
                // Logged whatever the outcome, including the "Not authenticated!" refusal.
                Log.ForContext("RequestType", requestType)
                .ForContext("RequestBy", requestBy)
                .ForContext("RequestUser", requestBy)
                .ForContext("Response", resp, true) // Serialize DTO
                .Information("[Outgoing] POST Container Transfer Response To Cyrivel Mobile App, From Container: {RefNo1}, To Container: {RefNo2}",
                    originCartonSerial, carton);
            }
            return new JsonResult(resp);
        }

        /// <summary>
        /// Reuses the container-transfer body type for migration cartonization. It needs
        /// MIGRATION_CONFIG on MIGRATION and forwards user and company ids, with no retry.
        /// </summary>
        [Authorize]
        [Route("UpdateMigrationCartonization")]
        [HttpPut]
        public async Task<JsonResult> UpdateMigrationCartonization(JsonSerialTransferPosting requestBody)
        {
            JsonResponse resp = new JsonResponse();

            if (AclHelper.hasApiAccess(this._userService.GetUsername(), this._userService.GetUserCompanyId(), ActionType.MIGRATION_CONFIG.ToString(), ControllerType.MIGRATION.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                resp = await Cyrivel.Core.V2.Logics.Receiving.UpdateDorvanixMigrationCartonization(requestBody, this._userService.GetUserId(), this._userService.GetUserCompanyId()).ConfigureAwait(false);
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Lists reverse-sorting orders for a warehouse without an AclHelper check. An empty list
        /// keeps Success true and adds "No orders found".
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "Get receiving orders based on warehouse and order type")]
        [Route("GetReverseSortingOrders")]
        [HttpGet]
        public async Task<JsonResult> GetReverseSortingOrders(int WarehouseId)
        {
            JsonOrdersResponse resp = new JsonOrdersResponse();
            resp.Orders = await Cyrivel.Core.V2.Logics.Receiving.GetDorvanixReverseSortingOrders(WarehouseId).ConfigureAwait(false);
            resp.Success = true;
            if (resp.Orders.Count < 1)
            {
                resp.Message = "No orders found";
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Returns a bare JSON array of container strings rather than a response envelope, so there
        /// is no Success or Message. The order id is a long here, while other order endpoints take
        /// ulong.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "Get receiving orders based on warehouse and order type")]
        [Route("GetReverseSortingContainersByOrder")]
        [HttpGet]
        public async Task<JsonResult> GetReverseSortingContainersByOrder(long orderId)
        {
            List<string> resp = new List<string>();
            resp = await Cyrivel.Core.V2.Logics.Receiving.GetDorvanixReverseSortingContainersByOrder(orderId).ConfigureAwait(false);

            return new JsonResult(resp);
        }

        /// <summary>
        /// Detail lines of one container within a reverse-sorting order. Empty results keep Success
        /// true with the inactive/closed/cancelled message.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "Get receiving orders based on warehouse and order type")]
        [Route("GetReverseSortingDetailsByContainer")]
        [HttpGet]
        public async Task<JsonResult> GetReverseSortingDetailsByContainer(string container, long orderId)
        {
            JsonSkuResponse resp = new JsonSkuResponse();
            resp.Details = await Cyrivel.Core.V2.Logics.Receiving.GetDorvanixReverseSortingDetailsByContainer(container, orderId).ConfigureAwait(false);
            if (resp.Details.Any())
            {
                resp.Success = true;
            }
            else
            {
                resp.Success = true;
                resp.Message = "No details found, order might be inactive, closed or cancelled";
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Posts reverse sorting after the stock-transfer list right is checked. It forwards user
        /// and company ids and makes a single attempt with no retry.
        /// </summary>
        [Authorize]
        [Route("UpdateReverseSorting")]
        [HttpPut]
        public async Task<JsonResult> UpdateReverseSorting(JsonSerialPosting requestBody)
        {
            JsonResponse resp = new JsonResponse();
            if (AclHelper.hasApiAccess(this._userService.GetUsername(), this._userService.GetUserCompanyId(), ActionType.FRONT_END_LIST.ToString(),
                ControllerType.STOCK_TRANSFER.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                resp = await Cyrivel.Core.V2.Logics.Receiving.UpdateDorvanixReverseSorting(requestBody, this._userService.GetUserId(), this._userService.GetUserCompanyId()).ConfigureAwait(false);
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
            }

            return new JsonResult(resp);
        }

        #endregion

        #endregion

    }
}
