/*
 * Serves GET api/v1/Outbound/ItemMaster/GetItemMaster under the Ocean route, returning items that
 * SmartApi reports as edited since a cutoff date. The cutoff is taken as today minus the days
 * query value, formatted as yyyy-MM-dd, and is passed with the caller's identity and the company
 * debug flag. Errors in the date math or in the SmartApi call are caught, logged and returned as a
 * failed JsonResponse.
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
    public class ItemMasterController : ControllerBase
    {
        private readonly IUserService _userService;
        public ItemMasterController(IUserService userService)
        {
            _userService = userService;
        }

        [Route("GetItemMaster")]
        [ApiKeyAuthorize]
        [HttpGet]
        public async Task<JsonResult> GetItemMaster(double days)
        {
            int userCompanyId = _userService.GetUserCompanyId();
            int userId = _userService.GetUserId();
            string username = _userService.GetUsername();
            string userIP = HttpContext.Connection.RemoteIpAddress.ToString();
            bool IsDebugMode = _userService.GetUserCompany().EnableDebugMode;

            JsonDataClass.Ocean.JsonResponse resp = new JsonDataClass.Ocean.JsonResponse();
            var Logger = new LogHelper
            {
                Controller = "ItemMasterController",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = username,
                Action = "GetItemMaster"
            };

            try
            {
                // DateTime.Now is local server time, so the cutoff day depends on the server's
                // time zone.
                DateTime now = DateTime.Now;
                // A double allows fractional spans: at 09:00, days = 0.5 goes back 12 hours to the
                // previous day, and days = 7 on the 10th gives the 3rd. TimeSpan.FromDays throws
                // on NaN or out-of-range values, which lands in the catch below.
                TimeSpan tsSpan = TimeSpan.FromDays(days);

                // Only the date part reaches SmartApi, so the time of day left after subtracting
                // the span is dropped.
                resp = await SmartApi.GetSmartEditedSKU((now - tsSpan).ToString("yyyy-MM-dd"), userId, username, userCompanyId, IsDebugMode, Logger);
            }
            catch (Exception ex)
            {
                // resp keeps its initial instance when an exception occurs, and only Success and
                // Message are set on it.
                resp.Success = false;
                resp.Message = "Update error!";
                Logger.Log(userCompanyId, "UpdateError", LogHelper.GetExceptionMessage(ex), null);
            }
            return new JsonResult(resp);
        }
    }
}
