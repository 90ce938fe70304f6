/*
 * Provides development notification endpoints. An anonymous Notify POST answers 200 OK. An
 * authorized SendSystemNotification passes the posted message to NotificationHelper and copies the
 * helper's success flag and message into a JsonSimpleResponse.
 */
using Cyrivel.Api.Middleware;
using Cyrivel.Core.Helpers;
using Cyrivel.Core.V2.Models;
using Cyrivel.Data.Model;
using Cyrivel.Data.Models;
using JsonDataClass;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Runtime.InteropServices.ComTypes;
using System.Threading.Tasks;

namespace Cyrivel.Api.Controllers.V2.Development
{
    [Route("api/v2/Development/[controller]")]
    [ApiController]
    public class NotificationController : ControllerBase
    {
        [AllowAnonymous]
        [Route("Notify")]
        [HttpPost]
        public async Task<IActionResult> Notify(string title, string body)
        {
            return Ok();
        }

        [Authorize]
        [Route("SendSystemNotification")]
        [HttpPost]
        public async Task<JsonResult> SendSystemNotification (NotificationMessageJson message)
        {
            JsonSimpleResponse resp = new JsonSimpleResponse();
            string BaseUrl = string.Format("{0}://{1}", HttpContext.Request.Scheme, HttpContext.Request.Host);

            // The helper's Success and Message map one-to-one onto the lowercase success and
            // message fields returned to the caller.
            WebNotificationResponse webResult = await NotificationHelper.SendSystemWebNotification(message);
            resp.success = webResult.Success;
            resp.message = webResult.Message;

            return new JsonResult(resp);
        }
    }
}
