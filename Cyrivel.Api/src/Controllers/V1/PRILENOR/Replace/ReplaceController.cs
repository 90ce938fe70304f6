/*
 * Receives an API-key-authenticated POST of old and new EPC pairs, logs the serialized body
 * through Serilog, and hands the whole body to PetabytesApi.UpdateNewEpc along with the caller's
 * company, user id, username and debug flag. If that call throws, the client gets a failed JSON
 * response and the exception is logged.
 */
using Cyrivel.Api.Middleware;
using Cyrivel.Api.Services;
using Cyrivel.Core.Helpers;
using Cyrivel.Core.V1.Logics.Integration.PRILENOR;
using JsonDataClass.PRILENOR;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Serilog;
using System;
using System.Threading.Tasks;

namespace Cyrivel.Api.Controllers.V1.PRILENOR.Replace
{
    [Route("api/v1/PRILENOR/Replace/[controller]")]
    [ApiController]
    public class ReplaceController : Controller
    {
        private readonly IUserService _userService;

        public ReplaceController(IUserService userService)
        {
            this._userService = userService;
        }

        /// <summary>
        /// update new epc by old epc
        /// </summary>
        /// <param name="items">Old and new epc</param>
        /// <returns></returns>
        [ApiKeyAuthorize]
        [HttpPost]
        public async Task<IActionResult> Post([FromBody] JsonPostReplaceBody items)
        {
            int userCompanyId = _userService.GetUserCompanyId();
            int userId = _userService.GetUserId();
            string userName = _userService.GetUsername();
            string ip = HttpContext.Connection.RemoteIpAddress.ToString();
            bool EnableDebugMode = _userService.GetUserCompany().EnableDebugMode;
            // Created before the try so the catch has an object to mark as failed when
            // UpdateNewEpc throws; otherwise it is replaced by that call's result.
            JsonResponse<JsonPostReplaceBody> resp = new JsonResponse<JsonPostReplaceBody>();
            LogHelper Logger = new LogHelper()
            {
                Controller = "ReplaceController",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = userName,
                Action = "Post"
            };

            var response = JsonConvert.SerializeObject(items);
            var RequestType = "Incoming";
            var Integration = "Petabytes";
            
            // The request body is attached as a destructured property named Response and tagged
            // Incoming, so the payload is logged before processing even when the update later
            // fails.
            Log.ForContext("RequestType", RequestType)
                .ForContext("Response", response, true)
                .Information("[Incoming] POST RFID Replace From Petabytes");

            try
            {
                resp = await PetabytesApi.UpdateNewEpc(items, userId, userName, userCompanyId, EnableDebugMode, Logger);
            }
            catch (Exception ex)
            {
                resp.Success = false;
                resp.Message = "Update error!";
                // The exception text goes to LogHelper under the user's company, while the client
                // only sees the generic message.
                Logger.Log(userCompanyId, "UpdateError", LogHelper.GetExceptionMessage(ex), null);
            }
            return new JsonResult(resp);
        }
    }
}
