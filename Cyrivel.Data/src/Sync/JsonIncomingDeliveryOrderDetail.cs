/*
 * Holds a Success flag, a Message string and a list of a_delivery_order_detail records. The
 * constructor starts DeliveryOrderDetails as an empty list, so a new instance never has it null.
 */
using System;
using System.Collections.Generic;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Sync
{
    public class JsonIncomingDeliveryOrderDetail
    {
        public JsonIncomingDeliveryOrderDetail()
        {
            DeliveryOrderDetails = new List<a_delivery_order_detail>();
        }
        public Boolean Success { get; set; }
        public string Message { get; set; }
        public List<a_delivery_order_detail> DeliveryOrderDetails { get; set; }
    }
}
