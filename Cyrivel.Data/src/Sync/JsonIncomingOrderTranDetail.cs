/*
 * Holds a success flag and a message with a list of order transaction detail records.
 */
using System;
using System.Collections.Generic;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Sync
{
    public class JsonIncomingOrderTranDetail
    {
        public JsonIncomingOrderTranDetail()
        {
            // The list starts empty, so code can add details to a new instance without a null
            // check.
            OrderTranDtls = new List<a_order_tran_detail>();
        }
        public Boolean Success { get; set; }
        public string Message { get; set; }
        public List<a_order_tran_detail> OrderTranDtls { get; set; }
    }
}
