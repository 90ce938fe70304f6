/*
 * Marks stock as sold: a POST to api/v1/Ocean/Inbound/MarkSold takes a serial-number body and
 * passes it, with the caller's user and company ids and a logger, to the static
 * StockService.UpdateTransactionAndSummary. That call's IActionResult is returned unchanged.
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

namespace Cyrivel.Api.Controllers.V1.Ocean.Inbound
{
    [Route("api/v1/Ocean/Inbound/[controller]")]
    [ApiController]
    public class MarkSoldController : Controller
    {
        private readonly IUserService _userService;
        public MarkSoldController(IUserService userService)
        {
            _userService = userService;
        }

        [ApiKeyAuthorize]
        [HttpPost]
        public async Task<IActionResult> Post([FromBody] JsonDataClass.Ocean.JsonOceanPostSerialBody requestBody)
        {
            int userId = _userService.GetUserId();
            int userCompanyId = _userService.GetUserCompanyId();
            // This local named Controller holds "MarkSold" and becomes the last argument of the
            // stock call; it is separate from the logger's Controller property set below.
            string Controller = "MarkSold";
            // Fully qualified so that it resolves to the V2 LogHelper rather than the V1 LogHelper
            // brought in by the Cyrivel.Core.Helpers using directive.
            var Logger = new Cyrivel.Core.V2.Helpers.LogHelper
            {
                Controller = "MarkSoldController",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),                
                Username = _userService.GetUsername(),
                Action = "Post"
            };
            // StockService is called statically, so no service instance is created or injected.
            return await StockService.UpdateTransactionAndSummary(Logger, requestBody, userId, userCompanyId, Controller);
        }
    }
}
