/*
 * Result for one order, with state, description and tracking entries; Data starts as an empty
 * list.
 */
using System.Collections.Generic;

namespace JsonDataClass.DSR
{
    public class OrderResp
    {
        public List<DeliveryTracking> Data { get; set; } = new List<DeliveryTracking>();
        public string description { get; set; }
        public int state { get; set; }
    }
}
