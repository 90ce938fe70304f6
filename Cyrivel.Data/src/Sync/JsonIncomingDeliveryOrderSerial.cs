/*
 * Carries a Success flag, a Message string and a list of a_delivery_order_serial records.
 * DeliveryOrderSerials starts as an empty list at construction, so it is not null until
 * reassigned.
 */
using System;
using System.Collections.Generic;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Sync
{
    public class JsonIncomingDeliveryOrderSerial
    {
        public JsonIncomingDeliveryOrderSerial()
        {
            DeliveryOrderSerials = new List<a_delivery_order_serial>();
        }
        public Boolean Success { get; set; }
        public string Message { get; set; }
        public List<a_delivery_order_serial> DeliveryOrderSerials { get; set; }
    }
}
