/*
 * Exposes POST, PUT and DELETE on api/v1/Ocean/Inbound/ECommOrder behind ApiKeyAuthorize, and
 * forwards each request to an OrderService held by the controller. Every action first resolves
 * company id, user id and username through IUserService. It then fills a LogHelper with the
 * controller name, remote IP and action, and awaits the matching service call, whose IActionResult
 * is returned as is. The calls and service methods match DistOrderController's, except that this
 * controller tags them with "ECommOrder" and names itself in the logger.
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
    public class ECommOrderController : ControllerBase
    {
        private readonly IUserService _userService;
        public OrderService _orderService;
        public ECommOrderController(IUserService userService)
        {
            // The service is constructed directly, so nothing is shared with other controllers
            // through dependency injection.
            _orderService = new OrderService();
            _userService = userService;
        }

        [ApiKeyAuthorize]
        [HttpPost]
        public async Task<IActionResult> Post([FromBody] JsonDataClass.Ocean.JsonOceanPostOrderBody Order)
        {
            int compId = _userService.GetUserCompanyId();
            int userId = _userService.GetUserId();
            var Logger = new LogHelper
            {
                Controller = "ECommOrderController",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "Post"
            };
            // The "ECommOrder" tag is what the service receives to tell this order type apart; the
            // response is whatever Create returns.
            return await _orderService.Create(Order, Logger, "ECommOrder", compId, userId);
        }

        [ApiKeyAuthorize]
        [HttpPut]
        public async Task<IActionResult> Put(
            [FromQuery] string refno, [FromBody] JsonDataClass.Ocean.JsonOceanPostOrderBody Order)
        {
            int compId = _userService.GetUserCompanyId();
            int userId = _userService.GetUserId();
            var Logger = new LogHelper
            {
                Controller = "ECommOrderController",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "Put"
            };
            // Edit gets the query-string refno as the key of the existing order and the request
            // body as its replacement data.
            return await _orderService.Edit(refno, Order, Logger, "ECommOrder", compId, userId);
        }

        [ApiKeyAuthorize]
        [HttpDelete]
        public async Task<IActionResult> Delete(
            [FromQuery] string refno,
            [FromQuery] bool IsCredit)
        {
            int compId = _userService.GetUserCompanyId();
            int userId = _userService.GetUserId();
            var Logger = new LogHelper
            {
                Controller = "ECommOrderController",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "Delete"
            };

            // If the IsCredit query value is omitted, model binding supplies false before Cancel
            // is called.
            return await _orderService.Cancel(refno, IsCredit, Logger, "ECommOrder", compId, userId);
        }
    }
}
