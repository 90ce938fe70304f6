using System.Threading.Tasks;
using Cyrivel.Core.Helpers;

namespace Cyrivel.Core.V2.Logics
{
    public static class Inventory
    {
        /// <summary>
        /// Tells the clients following the warehouse's events that its serials have moved
        /// ("GetItemSerialList"), so they load the warehouse's item serial list again.
        /// </summary>
        public static Task SseNotifyGetItemSerialList(int warehouseId)
        {
            return ServerSentEventHelper.SendAsync(warehouseId, "GetItemSerialList", new { WarehouseId = warehouseId });
        }
    }
}
