/*
 * Exposes an authorized POST endpoint that passes a list of serial ids, together with the caller's
 * company id, user id, username and company debug flag, to PetabytesApi.Disposal. An exception
 * from that call is logged under the company id and returned as a failed JSON response instead of
 * propagating.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using Microsoft.AspNetCore.Mvc;
using Cyrivel.Core.V1.Logics.Integration.PRILENOR;
using Cyrivel.Core.Helpers;
using Cyrivel.Api.Middleware;
using Cyrivel.Api.Services;
using JsonDataClass.PRILENOR;

namespace Cyrivel.Api.Controllers.V1.PRILENOR.Disposal
{
    /// <summary>
    /// The [controller] token resolves to "Disposal", so the full route is
    /// api/v1/PRILENOR/Disposal/Disposal.
    /// </summary>
    [Route("api/v1/PRILENOR/Disposal/[controller]")]
    [ApiController]
    public class DisposalController : Controller
    {
		private readonly IUserService _userService;
		public DisposalController(IUserService userService)
		{
            _userService = userService;
		}

        [Cyrivel.Api.Middleware.Authorize]
        [HttpPost]
        public async Task<IActionResult> Post([FromBody] List<int> serialIds)
        {
            int compId = _userService.GetUserCompanyId();
            int userId = _userService.GetUserId();
            string username = _userService.GetUsername();
            string ipAddy = HttpContext.Connection.RemoteIpAddress.ToString();
            bool debugMode = _userService.GetUserCompany().EnableDebugMode;

            JsonResponse<JsonPostDisposalBody> resp = new JsonResponse<JsonPostDisposalBody>();
            // Controller, client IP, username and action are set once so entries from the disposal
            // call and from the catch block share this context.
            LogHelper Logger = new LogHelper()
            {
				Controller = "DisposalController",
				ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
				Username = username,
				Action = "Post"
            };

            try
            {
				resp = await new PetabytesApi().Disposal(serialIds, Logger, compId, userId, debugMode, username);

			}
			catch (Exception err)
            {
				// If Disposal throws, resp is still the empty instance created above, so only
				// Success and Message are filled in here.
				resp.Success = false;
				resp.Message = "Update error!";
				Logger.Log(compId, "UpdateError", LogHelper.GetExceptionMessage(err));
			}

            return new JsonResult(resp);
        }
    }
}
