using Cyrivel.Core.Helpers;
using Cyrivel.Data.Model;
using System.Threading.Tasks;

namespace Cyrivel.Core.V1.Logics.Integration.DORVANIX
{
    public partial class SAPApi
    {
        /// <summary>
        /// Tells the warehouses' recipients about a newly saved order: a transfer order sends the
        /// "Transfer Order" notification on behalf of its creator; other orders send none.
        /// </summary>
        private async Task NotifyOrderAsync(int compId, a_order order)
        {
            if (!order.IsTransfer)
                return;

            await NotificationHelper.SendNotifyNotification(order.CreatedBy, "Transfer Order", order.OrderId);
        }
    }
}
