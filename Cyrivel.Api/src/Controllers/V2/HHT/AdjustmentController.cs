/*
 * Serves a GET endpoint that reports the adjustment status for a list of EPC values. The caller's
 * user and company, the remote IP and fixed action and controller names go to an access check. If
 * it passes, the result comes from Adjustment.CheckEpcAdjStatus; otherwise a failure response is
 * built locally.
 */
using Cyrivel.Api.Middleware;
using Cyrivel.Core.V2.Logics;
using JsonDataClass;
using JsonDataClass.HHT;
using Microsoft.AspNetCore.Mvc;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Cyrivel.Api.Controllers.V2.HHT {

    [ApiController]
    [Route("api/v2/hht/[controller]")]
    [ApiExplorerSettings(IgnoreApi = true)]
    public class AdjustmentController : ControllerBase {
        private readonly Services.IUserService _userService;

        public AdjustmentController(Services.IUserService userService) {
            _userService = userService;
        }

        [Authorize]
        [Route("CheckEpcAdjStatus")]
        [HttpGet]
        public async Task<JsonResult> CheckEpcAdjStatus(List<string> EpcList) {
            JsonSkuResponse json = new JsonSkuResponse();
            // The lookup runs only when this check passes.
            if (Core.Helpers.AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Adjustment.ToString(), ControllerType.V2_HHT_AdjustmentController.ToString(), HttpContext.Connection.RemoteIpAddress.ToString())) {
                json = await Adjustment.CheckEpcAdjStatus(EpcList).ConfigureAwait(false);
            } else {
                // Denied callers get a default JsonSkuResponse with Success false, returned
                // through the same JsonResult rather than an HTTP error status.
                json.Success = false;
                json.Message = "Unauthorized";
            }
            return new JsonResult(json);
        }

    }
}
