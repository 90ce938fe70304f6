using System.Threading.Tasks;
using Cyrivel.Api.Middleware;
using Cyrivel.Core.Helpers;
using Microsoft.AspNetCore.Mvc;

namespace Cyrivel.Api.Controllers.V1.Standard
{
    /// <summary>
    /// The server-sent event stream of a warehouse: the jobs announce there that its orders
    /// ("OrderStatus") or its serials ("GetItemSerialList") have changed.
    /// </summary>
    [Route("api/v1/[controller]")]
    [ApiController]
    [ApiExplorerSettings(IgnoreApi = true)]
    public class EventController : ControllerBase
    {
        /// <summary>
        /// Keeps the response open as a text/event-stream and writes the warehouse's events to
        /// it until the client goes away.
        /// </summary>
        [Authorize]
        [Route("Subscribe")]
        [HttpGet]
        public async Task Subscribe(int WarehouseId)
        {
            Response.ContentType = "text/event-stream";
            Response.Headers["Cache-Control"] = "no-cache";
            await Response.Body.FlushAsync();
            await ServerSentEventHelper.SubscribeAsync(WarehouseId, Response.Body, HttpContext.RequestAborted);
        }
    }
}
