/*
 * Handles POST, PUT and DELETE on api/v1/Ocean/Inbound/DistOrder, each marked ApiKeyAuthorize, and
 * passes the order body or reference number to an OrderService that the controller creates itself.
 * Each action reads the caller's company id, user id and username from IUserService and builds a
 * LogHelper tagged with the controller name, client IP and action name. It then awaits the service
 * and returns its IActionResult unchanged. The "DistOrder" literal sent on every call, together
 * with the logger's controller name, is what sets these calls apart from ECommOrderController.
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
    public class DistOrderController : ControllerBase
    {
        private readonly IUserService _userService;
        public OrderService _orderService;
        public DistOrderController(IUserService userService)
        {
            // OrderService is created here rather than injected, so each controller instance gets
            // its own service object.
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
                Controller = "DistOrderController",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "Post"
            };
            // Status code and body come entirely from OrderService.Create; this action adds
            // nothing to the result.
            return await _orderService.Create(Order, Logger, "DistOrder", compId, userId);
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
                Controller = "DistOrderController",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "Put"
            };
            // refno comes from the query string and names the order to change, while the body
            // carries its new content; both go to Edit with the same "DistOrder" tag.
            return await _orderService.Edit(refno, Order, Logger, "DistOrder", compId, userId);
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
                Controller = "DistOrderController",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "Delete"
            };

            // IsCredit binds from the query string and is false when absent; it goes to Cancel
            // along with refno and the tag.
            return await _orderService.Cancel(refno, IsCredit, Logger, "DistOrder", compId, userId);
        }
    }
}
