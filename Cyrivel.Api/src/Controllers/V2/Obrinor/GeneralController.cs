/*
 * Hosts two actions that delegate to the core General logic: an anonymous EPC-list check and an
 * authenticated weekly replenishment email scoped to the caller's company. Both catch exceptions
 * and return them as a failed response carrying only the exception message, without logging.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Http.Features;
using System.Net.Http;
using Cyrivel.Api.Services;
using Cyrivel.Core.Helpers;
using JsonDataClass.Obrinor;
using Cyrivel.Core.V2.Logics;
using Cyrivel.Api.Middleware;
using Microsoft.AspNetCore.Mvc.ModelBinding;

namespace Cyrivel.Api.Controllers.V2.Obrinor
{
    [Route("api/v2/obrinor/[controller]")]
    [ApiController]
    [ApiExplorerSettings(IgnoreApi = true)]
    public class GeneralController : ControllerBase
    {
        private readonly IUserService _userService;

        public GeneralController(IUserService userService)
        {
            _userService = userService;
        }

        /// <summary>
        /// Under ApiController inference, the complex requestBody parameter is bound from the
        /// request body even though the verb is GET.
        /// </summary>
        [AllowAnonymous]
        [Route("CheckValidEpcList")]
        [HttpGet]
        public async System.Threading.Tasks.Task<JsonResult> CheckValidEpcList(JsonObrinorValidEpcListBody requestBody)
        {
            JsonSerialListResponse resp = new JsonSerialListResponse();

            try
            {
                resp = await General.CheckValidEpcListObrinor(requestBody).ConfigureAwait(false);
            }
            catch (System.Exception e)
            {
                resp.Success = false;
                resp.Message = e.Message;
            }

            return new JsonResult(resp);
        }

        [Authorize]
        [Route("WeeklyReplenishmentEmail")]
        [HttpPost]
        public async System.Threading.Tasks.Task<JsonResult> WeeklyReplenishmentEmail()
        {
            JsonResponse resp = new JsonResponse();

            // The company id is read from the authenticated user before the try block, so only the
            // email call itself is guarded against exceptions.
            int userCompanyId = _userService.GetUserCompanyId();

            try
            {
                resp = await General.WeeklyReplenishmentEmail(userCompanyId).ConfigureAwait(false);
            }
            catch (System.Exception e)
            {
                resp.Success = false;
                resp.Message = e.Message;
            }

            return new JsonResult(resp);
        }
    }
}
