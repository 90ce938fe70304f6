/*
 * Three API-key-protected controllers that each pass one request to XilnexApi: posting a stock
 * adjustment by id, posting a goods issuance by id, and fetching item master data from a start
 * timestamp. Each action reads the company, user, username and debug flag from IUserService,
 * builds a LogHelper for that action, and passes them along with the request values. An exception
 * thrown inside XilnexApi is caught and logged under "UpdateError", and the caller gets a
 * JsonResponse with Success false and a generic message.
 */
using System;
using System.Threading.Tasks;
using Cyrivel.Api.Middleware;
using Cyrivel.Api.Services;
using Cyrivel.Core.Helpers;
using Cyrivel.Core.V1.Logics.Integration.STK;
using Cyrivel.Data.Model;
using JsonDataClass.stk;
using Microsoft.AspNetCore.Mvc;

namespace Cyrivel.Api.Controllers.V1.stk.MasterData
{
    /// <summary>
    /// The [controller] token makes the full path
    /// api/v1/stk/MasterData/StockAdjustment/CreateStockAdjustment.
    /// </summary>
    [Route("api/v1/stk/MasterData/[controller]")]
    [ApiController]
    public class StockAdjustmentController : Controller
    {
        private readonly IUserService _userService;

        public StockAdjustmentController(IUserService userService)
        {
            this._userService = userService;
        }

        [Route("CreateStockAdjustment")]
        [ApiKeyAuthorize]
        [HttpGet]
        public async Task<JsonResult> CreateStockAdjustment(int adjustmentId)
        {
            int compId = this._userService.GetUserCompanyId();
            int userId = this._userService.GetUserId();
            string username = this._userService.GetUsername();
            string ipAddress = Request.HttpContext.Connection.RemoteIpAddress.ToString();
            // The debug flag is read once per request and passed to XilnexApi together with the
            // logger.
            bool isDebug = this._userService.GetUserCompany().EnableDebugMode;
            JsonResponse resp = new JsonResponse();
            LogHelper Logger = new LogHelper()
            {
                Controller = "StockAdjustmentController",
                ClientIP = this.HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = username,
                Action = "CreateStockAdjustment"
            };

            try
            {
                // On success, XilnexApi's response replaces the empty JsonResponse completely.
                resp = await XilnexApi.PostStockAdjustment(userId, username, compId, adjustmentId, isDebug, Logger);
            }
            catch (Exception ex)
            {
                // When the call throws, resp is still the initial empty object, so only Success
                // and Message are filled in.
                resp.Success = false;
                resp.Message = "Update error!";
                Logger.Log(compId, "UpdateError", LogHelper.GetExceptionMessage(ex));
            }
            return new JsonResult(resp);
        }
    }

    /// <summary>
    /// Same route template, giving api/v1/stk/MasterData/GoodsIssuance/CreateGoodsIssuance.
    /// </summary>
    [Route("api/v1/stk/MasterData/[controller]")]
    [ApiController]
    public class GoodsIssuanceController : Controller
    {
        private readonly IUserService _userService;

        public GoodsIssuanceController(IUserService userService)
        {
            this._userService = userService;
        }

        [Route("CreateGoodsIssuance")]
        [ApiKeyAuthorize]
        [HttpGet]
        public async Task<JsonResult> CreateGoodsIssuance(int issuanceId)
        {
            int compId = this._userService.GetUserCompanyId();
            int userId = this._userService.GetUserId();
            string username = this._userService.GetUsername();
            string ipAddress = Request.HttpContext.Connection.RemoteIpAddress.ToString();
            bool isDebug = this._userService.GetUserCompany().EnableDebugMode;
            JsonResponse resp = new JsonResponse();
            LogHelper Logger = new LogHelper()
            {
                Controller = "GoodsIssuanceController",
                ClientIP = this.HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = username,
                Action = "CreateGoodsIssuance"
            };

            try
            {
                // issuanceId is passed through unchanged; the id is not validated here.
                resp = await XilnexApi.PostGoodsIssuance(userId, username, compId, issuanceId, isDebug, Logger);
            }
            catch (Exception ex)
            {
                resp.Success = false;
                resp.Message = "Update error!";
                Logger.Log(compId, "UpdateError", LogHelper.GetExceptionMessage(ex));
            }
            return new JsonResult(resp);
        }
    }

    /// <summary>
    /// The action has no Route of its own, so GET api/v1/stk/MasterData/ItemMaster binds
    /// includedeleted and startTimeStamp from the query string.
    /// </summary>
    [Route("api/v1/stk/MasterData/[controller]")]
    [ApiController]
    public class ItemMasterController : Controller
    {
        private readonly IUserService _userService;

        public ItemMasterController(IUserService userService)
        {
            this._userService = userService;
        }

        [ApiKeyAuthorize]
        [HttpGet]
        public async Task<JsonResult> Get(bool includedeleted, string startTimeStamp)
        {
            int compId = this._userService.GetUserCompanyId();
            int userId = this._userService.GetUserId();
            string username = this._userService.GetUsername();
            string ipAddress = Request.HttpContext.Connection.RemoteIpAddress.ToString();
            bool isDebug = this._userService.GetUserCompany().EnableDebugMode;
            JsonResponse resp = new JsonResponse();
            LogHelper Logger = new LogHelper()
            {
                Controller = "ReceivingController",
                ClientIP = this.HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = username,
                Action = "Get"
            };

            try
            {
                using (var _dbContext = new CyrivelDataEntities())
                {
                    // startTimeStamp is forwarded as a raw string; any parsing happens inside
                    // XilnexApi.GetItemMaster.
                    resp = await XilnexApi.GetItemMaster(includedeleted, startTimeStamp, userId, username, compId, isDebug, Logger);
                }
            }
            catch (Exception ex)
            {
                // Failures are reported the same way as in the other actions: Success false, a
                // generic message, and details only in the log.
                resp.Success = false;
                resp.Message = "Update error!";
                Logger.Log(compId, "UpdateError", LogHelper.GetExceptionMessage(ex));
            }

            return new JsonResult(resp);
        }
    }
}
