/*
 * Wraps a Success flag, a Message string and a list of a_order_detail_ext records. The constructor
 * creates OrderDetailExts empty, so it is not null initially.
 */
using System;
using System.Collections.Generic;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Sync
{
    public class JsonIncomingOrderDetailExt
    {
        public JsonIncomingOrderDetailExt()
        {
            OrderDetailExts = new List<a_order_detail_ext>();
        }
        public Boolean Success { get; set; }
        public string Message { get; set; }
        public List<a_order_detail_ext> OrderDetailExts { get; set; }
    }
}
