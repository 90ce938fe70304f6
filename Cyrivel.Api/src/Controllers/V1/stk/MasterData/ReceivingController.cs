/*
 * Serves an API-key-protected GET that pulls receiving orders through
 * XilnexApi.CreateReceivingOrder, starting from a timestamp and capped by a page limit. Missing
 * inputs are defaulted before the call. A non-positive limit becomes 50, and an empty start stamp
 * is read from the company's system parameters. The caller's ids, username, the company debug flag
 * and a LogHelper tagged with this action are passed through. Exceptions give a failed response
 * with a generic message and are logged against the company.
 */
using Cyrivel.Api.Middleware;
using Cyrivel.Api.Services;
using Cyrivel.Core.Helpers;
using JsonDataClass;
using Cyrivel.Core.V1.Logics.Integration.STK;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Threading.Tasks;
using Swashbuckle.AspNetCore.Annotations;

namespace Cyrivel.Api.Controllers.V1.stk.MasterData
{
    [Route("api/v1/stk/[controller]")]
    [ApiController]
    public class ReceivingController : Controller
    {
        private readonly IUserService _userService;
        public ReceivingController(IUserService userService)
        {
            _userService = userService;
        }

        [Route("ReceivingOrder")]
        [ApiKeyAuthorize]
        [HttpGet]
        public async Task<JsonResult> ReceivingOrder(string startTimeStamp, int limit)
        {
            int compId = _userService.GetUserCompanyId();
            int userId = _userService.GetUserId();
            string username = _userService.GetUsername();
            string clientId = this.HttpContext.Connection.RemoteIpAddress.ToString();
            bool IsdebugMode = _userService.GetUserCompany().EnableDebugMode;
            // Pre-built so the catch block can fill in the failure fields if anything in the try
            // block throws.
            var resp = new JsonDataClass.stk.JsonResponse();
            var Logger = new LogHelper
            {
                Controller = "ReceivingController",
                ClientIP = this.HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = username,
                Action = "ReceivingOrder"
            };
            try
            {
                // Zero or negative limits fall back to 50, e.g. limit=-5 or an omitted limit both
                // request 50 records.
                if (limit <= 0) { limit = 50; }
                // This default is read inside the try block, so a failure while reading the system
                // parameter is also caught, logged and reported as "Update error!".
                if (string.IsNullOrEmpty(startTimeStamp)) { startTimeStamp = StandardHelper.GetSystemParameter<string>(compId, SystemParameter.STK_API_ConsumerAccess_StartTimeStamp); }
                resp = await XilnexApi.CreateReceivingOrder(startTimeStamp, limit, userId, username, compId, IsdebugMode,Logger);
            }
            catch (Exception ex)
            {
                resp.Success = false;
                resp.Message = "Update error!";
                // Exception details go only to the log, keyed by company id.
                Logger.Log(compId, "UpdateError", LogHelper.GetExceptionMessage(ex));
            }
            return new JsonResult(resp);
        }

    }

}
