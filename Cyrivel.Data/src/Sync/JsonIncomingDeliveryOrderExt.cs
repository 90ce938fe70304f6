/*
 * Pairs Success and Message with a list of a_delivery_order_ext records. The constructor creates
 * DeliveryOrderExts empty, so a new instance does not hold a null list.
 */
using System;
using System.Collections.Generic;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Sync
{
    public class JsonIncomingDeliveryOrderExt
    {
        public JsonIncomingDeliveryOrderExt()
        {
            DeliveryOrderExts = new List<a_delivery_order_ext>();
        }
        public Boolean Success { get; set; }
        public string Message { get; set; }
        public List<a_delivery_order_ext> DeliveryOrderExts { get; set; }
    }
}
