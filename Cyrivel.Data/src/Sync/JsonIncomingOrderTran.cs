/*
 * Bundles a success flag, a message and a list of order transaction records.
 */
using System;
using System.Collections.Generic;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Sync
{
    public class JsonIncomingOrderTran
    {
        public JsonIncomingOrderTran()
        {
            // The list starts empty rather than null, so loops over a new instance run zero times.
            OrderTrans = new List<a_order_tran>();
        }
        public Boolean Success { get; set; }
        public string Message { get; set; }
        public List<a_order_tran> OrderTrans { get; set; }
    }
}
