using System.Collections.Generic;

namespace Cyrivel.Sync.Model
{
    /// <summary>
    /// Wraps the delivery order rows sent to an edge site, and the list starts empty rather than null.
    /// </summary>
    public class JsonSyncDeliveryOrder
    {
        public JsonSyncDeliveryOrder()
        {
            DeliveryOrders = new List<j_delivery_order>();
        }

        public bool Success { get; set; }
        public string Message { get; set; }
        public List<j_delivery_order> DeliveryOrders { get; set; }
    }
}
