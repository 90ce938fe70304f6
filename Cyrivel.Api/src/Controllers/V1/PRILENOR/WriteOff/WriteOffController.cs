/*
 * Accepts a POST of integer serial ids from an authorized user and passes them, with the caller's
 * company, user id, username, debug flag and a LogHelper, to PetabytesApi.PostWriteOffOrders. Its
 * result is returned as JSON; if that call throws, the response is marked failed with a generic
 * message and the exception text is logged under the user's company.
 */
using Cyrivel.Api.Middleware;
using Cyrivel.Api.Services;
using Cyrivel.Core.Helpers;
using Cyrivel.Core.V1.Logics.Integration.PRILENOR;
using JsonDataClass.PRILENOR;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Cyrivel.Api.Controllers.V1.PRILENOR.WriteOff
{
    [Route("api/v1/PRILENOR/WriteOff/[controller]")]
    [ApiController]
    public class WriteOffController : Controller
    {
        private readonly IUserService _userService;

        public WriteOffController(IUserService userService)
        {
            this._userService = userService;
        }

        /// <summary>
        /// update write off by serial ids
        /// </summary>
        /// <param name="serialIds">List of serial id</param>
        /// <returns></returns>
        [Authorize]
        [HttpPost]
        public async Task<IActionResult> Post([FromBody] System.Collections.Generic.List<int> serialIds)
        {
            int userCompanyId = _userService.GetUserCompanyId();
            int userId = _userService.GetUserId();
            string userName = _userService.GetUsername();
            string ip = HttpContext.Connection.RemoteIpAddress.ToString();
            bool EnableDebugMode = _userService.GetUserCompany().EnableDebugMode;
            // Kept outside the try so the catch can fill in Success and Message when
            // PostWriteOffOrders throws instead of returning.
            JsonResponse<JsonPostWriteOffBody> resp = new JsonResponse<JsonPostWriteOffBody>();
            LogHelper Logger = new LogHelper()
            {
                Controller = "WriteOffController",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = userName,
                Action = "Post"
            };
            try
            {
                // A new PetabytesApi instance is made per request, and the ids arrive here as int
                // rather than the long used by the return endpoint.
                resp = await new PetabytesApi().PostWriteOffOrders(serialIds, Logger, userCompanyId, userId, EnableDebugMode, userName);
            }
            catch (Exception ex)
            {
                resp.Success = false;
                resp.Message = "Update error!";
                Logger.Log(userCompanyId, "UpdateError", LogHelper.GetExceptionMessage(ex), null);
            }
            return new JsonResult(resp);
        }
    }
}
