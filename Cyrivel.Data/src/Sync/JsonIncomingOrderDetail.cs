/*
 * Pairs a Success flag and Message text with a list of a_order_detail records. OrderDetails starts
 * as an empty list at construction rather than null.
 */
using System;
using System.Collections.Generic;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Sync
{
    public class JsonIncomingOrderDetail
    {
        public JsonIncomingOrderDetail()
        {
            OrderDetails = new List<a_order_detail>();
        }
        public Boolean Success { get; set; }
        public string Message { get; set; }
        public List<a_order_detail> OrderDetails { get; set; }
    }
}
