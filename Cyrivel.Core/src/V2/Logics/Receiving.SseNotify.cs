using System.Threading.Tasks;
using Cyrivel.Core.Helpers;

namespace Cyrivel.Core.V2.Logics
{
    public static partial class Receiving
    {
        /// <summary>
        /// Tells the clients following the warehouse's events that the status of its orders has
        /// changed ("OrderStatus"), so they load their order lists again.
        /// </summary>
        public static Task SseNotifyOrderStatus(int warehouseId)
        {
            return ServerSentEventHelper.SendAsync(warehouseId, "OrderStatus", new { WarehouseId = warehouseId });
        }
    }
}
