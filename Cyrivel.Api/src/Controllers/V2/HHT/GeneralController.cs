/*
 * Exposes read-only GET endpoints for handheld clients. Each endpoint forwards its query
 * parameters to a static method on the General logic class and wraps the result in a JsonResult.
 * The injected user service supplies the caller's user ID for the APK version check and the
 * company ID that scopes sales return reasons and customer lookups. No endpoint validates input or
 * catches exceptions, so both are left to the logic layer and the framework.
 */
using Cyrivel.Api.Middleware;
using Cyrivel.Api.Services;
using Cyrivel.Core.Helpers;
using Cyrivel.Core.V2.Logics;
using JsonDataClass.HHT;
using Microsoft.AspNetCore.Mvc;
using System.Threading.Tasks;

namespace Cyrivel.Api.Controllers.V2.HHT
{
    [Route("api/v2/hht/[controller]")]
    [ApiController]
    [ApiExplorerSettings(IgnoreApi = true)]
    public class GeneralController : ControllerBase
    {
        /// <summary>
        /// Used only to read the authenticated caller's user ID and company ID.
        /// </summary>
        private readonly IUserService _userService;

        public GeneralController(IUserService userService)
        {
            _userService = userService;
        }

        [Authorize]
        [Route("CheckApkVersion")]
        [HttpGet]
        public JsonResult CheckApkVersion(int ApkVersionNum = 1)
        {
            JsonResponse resp = new JsonResponse();

            // The client learns the outcome only from this Message text, because Success is set to
            // true whatever GetApkVersion returns. ApkVersionNum is 1 when the query omits it.
            resp.Message = AclHelper.GetApkVersion(ApkVersionNum, _userService.GetUserId());
            resp.Success = true;

            return new JsonResult(resp);
        }

        [Authorize]
        [Route("GetPendingOrderCount")]
        [HttpGet]
        public async Task<JsonResult> GetPendingOrderCount(int WarehouseId)
        {
            JsonOrderPendingCountResponse resp = new JsonOrderPendingCountResponse();

            // The response built above is replaced by the awaited result, so every field the
            // client sees, including Success, comes from General.GetPendingOrderCount.
            resp = await General.GetPendingOrderCount(WarehouseId).ConfigureAwait(false);

            return new JsonResult(resp);
        }

        [Authorize]
        [Route("GetPendingOrderDetailCount")]
        [HttpGet]
        public async Task<JsonResult> GetPendingOrderDetailCount(int WarehouseId)
        {
            JsonOrderDetailPendingCountResponse resp = new JsonOrderDetailPendingCountResponse();

            resp = await General.GetPendingOrderDetailCount(WarehouseId).ConfigureAwait(false);

            return new JsonResult(resp);
        }

        [ApiKeyOrTokenAuthorize]
        [Route("QuerySerial")]
        [HttpGet]
        public async Task<JsonResult> QuerySerial(string Serial)
        {
            JsonSerialQueryResponse resp = new JsonSerialQueryResponse();

            resp = await General.QuerySerial(Serial);

            return new JsonResult(resp);
        }

        [ApiKeyOrTokenAuthorize]
        [Route("CheckBin")]
        [HttpGet]
        public async Task<JsonResult> CheckBin(int WarehouseId, string Code)
        {
            JsonBinResponse resp = new JsonBinResponse();

            resp = await General.CheckBin(WarehouseId, Code);

            return new JsonResult(resp);
        }

        [ApiKeyOrTokenAuthorize]
        [Route("QuerySkuDetailsByCode")]
        [HttpGet]
        public async Task<JsonResult> QuerySkuDetailsByCode(string Code)
        {
            JsonSkuQueryResponse resp = new JsonSkuQueryResponse();

            resp = await General.QuerySkuDetailsByCode(Code);

            return new JsonResult(resp);
        }

        [ApiKeyOrTokenAuthorize]
        [Route("QuerySkuSerialsByCode")]
        [HttpGet]
        public async Task<JsonResult> QuerySkuSerialsByCode(int WarehouseId, string Code)
        {
            JsonSkuResponse resp = new JsonSkuResponse();

            // WarehouseId and Code are forwarded without checks here, so a zero or negative
            // warehouse ID reaches the logic layer.
            resp = await General.QuerySkuSerialsByCode(WarehouseId, Code);

            return new JsonResult(resp);
        }

        [ApiKeyOrTokenAuthorize]
        [Route("GetSalesReturnReason")]
        [HttpGet]
        public async Task<JsonResult> GetSalesReturnReason()
        {
            JsonReasonResponse resp = new JsonReasonResponse();

            // The company ID comes from the authenticated user rather than from the query string,
            // so the client cannot choose which company's reasons are requested.
            resp = await General.GetSalesReturnReason(_userService.GetUserCompanyId()).ConfigureAwait(false);

            return new JsonResult(resp);
        }

        [ApiKeyOrTokenAuthorize]
        [Route("QueryCustomer")]
        [HttpGet]
        public async Task<JsonResult> QueryCustomer(string Description)
        {
            JsonCustomerDetailResponse resp = new JsonCustomerDetailResponse();

            // Description is passed as-is alongside the caller's company ID, and
            // General.QueryCustomer decides how it is matched.
            resp = await General.QueryCustomer(_userService.GetUserCompanyId(), Description).ConfigureAwait(false);

            return new JsonResult(resp);
        }
    }
}
