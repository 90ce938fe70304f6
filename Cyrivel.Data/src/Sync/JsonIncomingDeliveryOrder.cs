/*
 * Wraps a Success flag, a Message text and a list of a_delivery_order records. DeliveryOrders is
 * set to an empty list at construction rather than null.
 */
using System;
using System.Collections.Generic;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Sync
{
    public class JsonIncomingDeliveryOrder
    {
        public JsonIncomingDeliveryOrder()
        {
            DeliveryOrders = new List<a_delivery_order>();
        }
        public Boolean Success { get; set; }
        public string Message { get; set; }
        public List<a_delivery_order> DeliveryOrders { get; set; }
    }
}
