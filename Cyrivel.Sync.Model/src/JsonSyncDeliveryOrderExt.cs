using System.Collections.Generic;

namespace Cyrivel.Sync.Model
{
    /// <summary>
    /// Wraps the delivery order ext rows sent to an edge site, and the list starts empty rather than null.
    /// </summary>
    public class JsonSyncDeliveryOrderExt
    {
        public JsonSyncDeliveryOrderExt()
        {
            DeliveryOrderExts = new List<j_delivery_order_ext>();
        }

        public bool Success { get; set; }
        public string Message { get; set; }
        public List<j_delivery_order_ext> DeliveryOrderExts { get; set; }
    }
}
