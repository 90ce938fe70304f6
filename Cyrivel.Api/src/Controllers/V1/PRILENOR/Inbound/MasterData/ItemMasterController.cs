/*
 * Accepts a POST of item master data behind an API-key check, reads the caller's company, user and
 * debug setting from the user service, logs the serialized request, and passes the items to
 * PetabytesApi.CreateItemMaster. An exception thrown by that call is logged against the company
 * and turned into an unsuccessful response instead of an error status.
 */
using System;
using System.Threading.Tasks;
using Cyrivel.Api.Middleware;
using Cyrivel.Api.Services;
using Cyrivel.Core.Helpers;
using Cyrivel.Core.V1.Logics.Integration.PRILENOR;
using JsonDataClass.PRILENOR;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Serilog;

namespace Cyrivel.Api.Controllers.V1.PRILENOR.Inbound.MasterData
{
    [Route("api/v1/PRILENOR/MasterData/[controller]")]
    [ApiController]
    public class ItemMasterController : Controller
    {
        private readonly IUserService _userService;

        public ItemMasterController(IUserService userService)
        {
            _userService = userService;
        }
        [ApiKeyAuthorize]
        [HttpPost]
        public async Task<IActionResult> Post(JsonPostItemMasterBody items)
        {
            var compId = _userService.GetUserCompanyId();
            var userId = _userService.GetUserId();
            var username = _userService.GetUsername();
            var reqIp = HttpContext.Connection.RemoteIpAddress.ToString();
            var debugMode = _userService.GetUserCompany().EnableDebugMode;
            // Created up front so the catch block has an object to mark as failed when
            // CreateItemMaster throws before a result is assigned.
            var resp = new JsonResponse<JsonPostItemMasterBody>();

            LogHelper Logger = new LogHelper
            {
                Controller = "ItemMasterController",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = username,
                Action = "Post"
            };

            //Log Request
            var reqBody = JsonConvert.SerializeObject(items);
            var requestType = "Incoming";
            var action = "Petabytes";
            // The third argument destructures the serialized request body as a structured property
            // on this log event.
            Log.ForContext("RequestType", requestType)
                  .ForContext("Response", reqBody, true)
                  .Information("[Incoming] POST Item Masters From Petabytes");

            try
            {
                resp = await PetabytesApi.CreateItemMaster(items, userId, username, compId, debugMode, Logger);
            }
            catch (Exception ex)
            {
                resp.Success = false;
                resp.Message = "Create error!";
                Logger.Log(compId, "CreateError", LogHelper.GetExceptionMessage(ex), null);
            }

             // JsonResult sends status 200 even when Success is false, so clients must check the
             // Success flag.
             return new JsonResult(resp);
        }
    }
}
