using System.Collections.Generic;

namespace Cyrivel.Sync.Model
{
    /// <summary>
    /// Wraps the delivery order detail rows sent to an edge site, and the list starts empty rather than null.
    /// </summary>
    public class JsonSyncDeliveryOrderDetail
    {
        public JsonSyncDeliveryOrderDetail()
        {
            DeliveryOrderDetails = new List<j_delivery_order_detail>();
        }

        public bool Success { get; set; }
        public string Message { get; set; }
        public List<j_delivery_order_detail> DeliveryOrderDetails { get; set; }
    }
}
