/*
 * Groups outbound SmartApi calls under api/v1/Ocean/Outbound/Warehouse, each a GET behind
 * ApiKeyAuthorize. GetWarehouse works like the other Outbound getters: it fetches warehouse data,
 * turns exceptions into a failed JsonResponse and returns it as JSON. The other actions each send
 * one local record to a SmartApi create method and return its typed response directly, without a
 * try/catch, so exceptions reach the ASP.NET Core pipeline. In all of them but one, the record is
 * chosen by an integer from the query string. Every action repeats the same preamble: company id,
 * user id, username, the company's EnableDebugMode flag and a LogHelper.
 */
using Microsoft.AspNetCore.SignalR.Protocol;
using System;
using System.Threading.Tasks;
using Cyrivel.Api.Services;
using Cyrivel.Api.Middleware;
using Cyrivel.Api.Models;
using Cyrivel.Core.V1.Logics.Integration.OCEAN;
using Microsoft.AspNetCore.Mvc;
using Cyrivel.Core.Helpers;

namespace Cyrivel.Api.Controllers.V1.Ocean.Outbound
{
    [Route("api/v1/Ocean/Outbound/[controller]")]
    [ApiController]
    public class WarehouseController : Controller
    {
        private readonly IUserService _userService;
        /// <summary>
        /// Only IUserService is injected; all SmartApi work goes through static calls.
        /// </summary>
        public WarehouseController(IUserService userService)
        {
            _userService = userService;
        }

        [Route("GetWarehouse")]
        [ApiKeyAuthorize]
        [HttpGet]
        public async Task<JsonResult> GetWarehouse()
        {
            // These lookups sit outside any try block, so if the user or company cannot be
            // resolved, the exception goes up to the pipeline instead of becoming a JSON error.
            int userCompanyId = _userService.GetUserCompanyId();
            int userId = _userService.GetUserId();
            string username = _userService.GetUsername();
            string userIP = HttpContext.Connection.RemoteIpAddress.ToString();
            bool IsDebugMode = _userService.GetUserCompany().EnableDebugMode;

            JsonDataClass.Ocean.JsonResponse resp = new JsonDataClass.Ocean.JsonResponse();
            var Logger = new LogHelper
            {
                Controller = "WarehouseController",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = username,
                Action = "GetWarehouse"
            };

            try
            {
                // SmartApi builds the full JsonResponse on success; this action only substitutes
                // one on failure.
                resp = await SmartApi.GetSmartEditedWarehouse(userId, username, userCompanyId, IsDebugMode, Logger);
            }
            catch (Exception ex)
            {
                // If the await throws, resp is still the freshly constructed instance, so only
                // Success and Message carry meaning in the failure body.
                resp.Success = false;
                resp.Message = "Update error!";
                Logger.Log(userCompanyId, "UpdateError", LogHelper.GetExceptionMessage(ex), null);
            }
            // JsonResult keeps status 200 in both outcomes; Success in the body is the only
            // failure signal.
            return new JsonResult(resp);
        }

        [Route("TestPostReceivingOrderToSmartApi")]
        [ApiKeyAuthorize]
        [HttpGet]
        public async Task<JsonDataClass.Ocean.JsonOceanPostCreateSupplierGoodsReceiveNoteSimpleResponse> TestPostReceivingOrderToSmartApi(int ReceivingId)
        {
            int userCompanyId = _userService.GetUserCompanyId();
            int userId = _userService.GetUserId();
            string username = _userService.GetUsername();
            string userIP = HttpContext.Connection.RemoteIpAddress.ToString();
            bool IsDebugMode = _userService.GetUserCompany().EnableDebugMode;

            var Logger = new LogHelper
            {
                Controller = "WarehouseController",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = username,
                Action = "GetWarehouse"
            };

            // The goods receive note response is serialized as the body as is, and exceptions are
            // not caught here, unlike in GetWarehouse.
            return await SmartApi.CreateSupplierGoodsReceiveNoteSimple(userId, username, userCompanyId, IsDebugMode, ReceivingId, Logger);
        }

        [Route("TestPostDeliveryOrderToSmartApi")]
        [ApiKeyAuthorize]
        [HttpGet]
        public async Task<JsonDataClass.Ocean.JsonOceanPostCreateCustomerDeliveryOrderSimpleResponse> TestPostDeliveryOrderToSmartApi(int deliveryOrderId)
        {
            int userCompanyId = _userService.GetUserCompanyId();
            int userId = _userService.GetUserId();
            string username = _userService.GetUsername();
            string userIP = HttpContext.Connection.RemoteIpAddress.ToString();
            bool IsDebugMode = _userService.GetUserCompany().EnableDebugMode;

            var Logger = new LogHelper
            {
                Controller = "WarehouseController",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = username,
                Action = "GetWarehouse"
            };

            // One id is sent to CreateCustomerDeliveryOrders, and its typed response becomes the
            // HTTP body.
            return await SmartApi.CreateCustomerDeliveryOrders(userId, username, userCompanyId, IsDebugMode, deliveryOrderId, Logger);
        }

        [Route("TestPostInvoiceToSmartApi")]
        [ApiKeyAuthorize]
        [HttpGet]
        public async Task<JsonDataClass.Ocean.JsonOceanPostCreateCustomerInvoiceResponse> TestPostInvoiceToSmartApi(int deliveryOrderId)
        {
            int userCompanyId = _userService.GetUserCompanyId();
            int userId = _userService.GetUserId();
            string username = _userService.GetUsername();
            string userIP = HttpContext.Connection.RemoteIpAddress.ToString();
            bool IsDebugMode = _userService.GetUserCompany().EnableDebugMode;

            var Logger = new LogHelper
            {
                Controller = "WarehouseController",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = username,
                Action = "GetWarehouse"
            };

            // Whatever CreateCustomerInvoiceSimple returns, or throws, reaches the client
            // unchanged.
            return await SmartApi.CreateCustomerInvoiceSimple(userId, username, userCompanyId, IsDebugMode, deliveryOrderId, Logger);
        }

        [Route("TestPostStockAdjustmentToSmartApi")]
        [ApiKeyAuthorize]
        [HttpGet]
        public async Task<JsonDataClass.Ocean.JsonOceanPostCreateStockAdjustmentSimpleResponse> TestPostStockAdjustmentToSmartApi()
        {
            int userCompanyId = _userService.GetUserCompanyId();
            int userId = _userService.GetUserId();
            string username = _userService.GetUsername();
            string userIP = HttpContext.Connection.RemoteIpAddress.ToString();
            bool IsDebugMode = _userService.GetUserCompany().EnableDebugMode;

            var Logger = new LogHelper
            {
                Controller = "WarehouseController",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = username,
                Action = "GetWarehouse"
            };
            // RowId is fixed at 1, so every request to this endpoint submits that same row.
            int RowId = 1;
            return await SmartApi.CreateStockAdjustmentSimple(userId, username, userCompanyId, IsDebugMode, RowId, Logger);
        }

        [Route("TestPostStockCancelledReceivingToSmartApi")]
        [ApiKeyAuthorize]
        [HttpGet]
        public async Task<JsonDataClass.Ocean.JsonOceanPostCreateSupplierGoodsReturnNoteSimpleResponse> TestPostStockCancelledReceivingToSmartApi(int AdjustmentId)
        {
            int userCompanyId = _userService.GetUserCompanyId();
            int userId = _userService.GetUserId();
            string username = _userService.GetUsername();
            string userIP = HttpContext.Connection.RemoteIpAddress.ToString();
            bool IsDebugMode = _userService.GetUserCompany().EnableDebugMode;

            var Logger = new LogHelper
            {
                Controller = "WarehouseController",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = username,
                Action = "GetWarehouse"
            };

            // The call is awaited directly, so its exceptions propagate unhandled, like those of
            // the other test actions.
            return await SmartApi.CreateSupplierGoodsReturnNoteSimple(userId, username, userCompanyId, IsDebugMode, AdjustmentId, Logger);
        }
        [Route("TestPostStockTransitToSmartApi")]
        [ApiKeyAuthorize]
        [HttpGet]
        public async Task<JsonDataClass.Ocean.JsonOceanPostCreateStockTransitSimpleResponse> TestPostStockTransitToSmartApi(int deliveryOrderId)
        {
            int userCompanyId = _userService.GetUserCompanyId();
            int userId = _userService.GetUserId();
            string username = _userService.GetUsername();
            string userIP = HttpContext.Connection.RemoteIpAddress.ToString();
            bool IsDebugMode = _userService.GetUserCompany().EnableDebugMode;

            var Logger = new LogHelper
            {
                Controller = "WarehouseController",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = username,
                Action = "GetWarehouse"
            };

            // The transit response type matches the method called, and it is returned as the body.
            return await SmartApi.CreateStockTransitSimple(userId, username, userCompanyId, IsDebugMode, deliveryOrderId, Logger);
        }

        [Route("TestPostStockTransferToSmartApi")]
        [ApiKeyAuthorize]
        [HttpGet]
        public async Task<JsonDataClass.Ocean.JsonOceanPostCreateStockTransferSimpleResponse> TestPostStockTransferToSmartApi(int deliveryOrderId)
        {
            int userCompanyId = _userService.GetUserCompanyId();
            int userId = _userService.GetUserId();
            string username = _userService.GetUsername();
            string userIP = HttpContext.Connection.RemoteIpAddress.ToString();
            bool IsDebugMode = _userService.GetUserCompany().EnableDebugMode;

            var Logger = new LogHelper
            {
                Controller = "WarehouseController",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = username,
                Action = "GetWarehouse"
            };

            // Same shape as the transit action; only the SmartApi method and response type differ.
            return await SmartApi.CreateStockTransferSimple(userId, username, userCompanyId, IsDebugMode, deliveryOrderId, Logger);
        }

        [Route("TestPostStockReceiveToSmartApi")]
        [ApiKeyAuthorize]
        [HttpGet]
        public async Task<JsonDataClass.Ocean.JsonOceanPostCreateStockReceiveSimpleResponse> TestPostStockReceiveToSmartApi(int deliveryOrderId)
        {
            int userCompanyId = _userService.GetUserCompanyId();
            int userId = _userService.GetUserId();
            string username = _userService.GetUsername();
            string userIP = HttpContext.Connection.RemoteIpAddress.ToString();
            bool IsDebugMode = _userService.GetUserCompany().EnableDebugMode;

            var Logger = new LogHelper
            {
                Controller = "WarehouseController",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = username,
                Action = "GetWarehouse"
            };

            // Same shape again, ending in CreateStockReceiveSimple.
            return await SmartApi.CreateStockReceiveSimple(userId, username, userCompanyId, IsDebugMode, deliveryOrderId, Logger);
        }

        [Route("TestPostStockTakeToSmartApi")]
        [ApiKeyAuthorize]
        [HttpGet]
        public async Task<JsonDataClass.Ocean.JsonOceanPostCreateStockTakeSimpleResponse> TestPostStockTakeToSmartApi(int StockCountId)
        {
            int userCompanyId = _userService.GetUserCompanyId();
            int userId = _userService.GetUserId();
            string username = _userService.GetUsername();
            string userIP = HttpContext.Connection.RemoteIpAddress.ToString();
            bool IsDebugMode = _userService.GetUserCompany().EnableDebugMode;

            var Logger = new LogHelper
            {
                Controller = "WarehouseController",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = username,
                Action = "GetWarehouse"
            };

            // The stock take response is returned to the client without being wrapped.
            return await SmartApi.CreateStockTakeSimple(userId, username, userCompanyId, IsDebugMode, StockCountId, Logger);
        }

        [Route("TestPostStockAdjustmentRFIDToSmartApi")]
        [ApiKeyAuthorize]
        [HttpGet]
        public async Task<JsonDataClass.Ocean.JsonOceanPostCreateStockAdjustmentRFIDSimpleResponse> TestPostStockAdjustmentRFIDToSmartApi(
            int Id,
            bool Receiving,
            bool delivery,
            bool Disposal,
            bool WriteOff,
            bool Adjustment,
            bool TransferReceiving,
            bool TransferIssuance,
            bool StockCount
            )
        {
            int userCompanyId = _userService.GetUserCompanyId();
            int userId = _userService.GetUserId();
            string username = _userService.GetUsername();
            string userIP = HttpContext.Connection.RemoteIpAddress.ToString();
            bool IsDebugMode = _userService.GetUserCompany().EnableDebugMode;

            var Logger = new LogHelper
            {
                Controller = "WarehouseController",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = username,
                Action = "GetWarehouse"
            };

            // The flags are passed by position in the order Disposal, WriteOff, Adjustment,
            // Receiving, delivery, TransferReceiving, TransferIssuance, StockCount, which differs
            // from the declaration order above. All are bool, so the compiler cannot catch a swap,
            // and an edit must keep each flag in its current slot.
            return await SmartApi.CreateStockAdjustmentRFIDSimple(userId, username, userCompanyId, IsDebugMode, Id, Logger, Disposal, WriteOff, Adjustment, Receiving, delivery, TransferReceiving, TransferIssuance, StockCount);
        }
    }
}
