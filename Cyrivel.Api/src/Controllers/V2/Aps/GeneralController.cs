/*
 * Exposes GET endpoints under api/v2/aps/General that forward query parameters to the static
 * General logic methods and return their results as JSON, with each action guarded by the
 * ApiKeyOrTokenAuthorize attribute.
 */
using System.Threading.Tasks;
using Cyrivel.Api.Middleware;
using Cyrivel.Api.Services;
using Cyrivel.Core.V2.Logics;
using JsonDataClass;
using JsonDataClass.Sync;
using Microsoft.AspNetCore.Mvc;
using JsonSkuResponse = JsonDataClass.HHT.JsonSkuResponse;

namespace Cyrivel.Api.Controllers.V2.Aps
{
    [Route("api/v2/aps/[controller]")]
    [ApiController]
    [ApiExplorerSettings(IgnoreApi = true)]
    public class GeneralController : ControllerBase
    {
        private readonly IUserService _userService;
        
        public GeneralController(IUserService userService)
        {
            _userService = userService;
        }
        
        [ApiKeyOrTokenAuthorize]
        [Route("QuerySkuDetailsByCode")]
        [HttpGet]
        public async Task<JsonResult> QuerySkuDetailsByCode(string Code)
        {
            // The logic result is returned unchanged, including whatever success or failure state
            // it carries.
            var resp = await General.QuerySkuDetailsByCodeAps(Code);
            return new JsonResult(resp);
        }
        
        [ApiKeyOrTokenAuthorize]
        [Route("QuerySkuSerialsByCode")]
        [HttpGet]
        public async Task<JsonResult> QuerySkuSerialsByCode(int WarehouseId, string Code)
        {
            // The serial lookup is scoped to the given warehouse as well as the code.
            var resp = await General.QuerySkuSerialsByCodeAps(WarehouseId, Code);
            return new JsonResult(resp);
        }
        
        [ApiKeyOrTokenAuthorize]
        [Route("QueryPrinterList")]
        [HttpGet]
        public async Task<JsonResult> QueryPrinterList(string Type = "")
        {
            var resp = await General.QueryPrinterListAps(Type);
            return new JsonResult(resp);
        }
        
        [ApiKeyOrTokenAuthorize]
        [Route("CheckEpcStatus")]
        [HttpGet]
        public async Task<JsonResult> CheckEpcStatus(System.Collections.Generic.List<string> EpcList)
        {
            var resp = new JsonSkuResponse();
            // The EPC statuses fill Details, and Success is set to true whenever the lookup
            // completes without throwing, however many entries come back.
            resp.Details = await General.GetEpcStatusAps(EpcList).ConfigureAwait(false);
            resp.Success = true;
            return new JsonResult(resp);
        }
    }
}
