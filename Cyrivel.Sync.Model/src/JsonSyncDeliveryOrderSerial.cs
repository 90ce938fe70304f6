using System.Collections.Generic;

namespace Cyrivel.Sync.Model
{
    /// <summary>
    /// Wraps the delivery order serial rows sent to an edge site, and the list starts empty rather than null.
    /// </summary>
    public class JsonSyncDeliveryOrderSerial
    {
        public JsonSyncDeliveryOrderSerial()
        {
            DeliveryOrderSerials = new List<j_delivery_order_serial>();
        }

        public bool Success { get; set; }
        public string Message { get; set; }
        public List<j_delivery_order_serial> DeliveryOrderSerials { get; set; }
    }
}
