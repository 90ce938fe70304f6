/*
 * Holds Success, Message and a list of a_order_ext records. The constructor gives OrderExts an
 * empty list, so it starts non-null.
 */
using System;
using System.Collections.Generic;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Sync
{
    public class JsonIncomingOrderExt
    {
        public JsonIncomingOrderExt()
        {
            OrderExts = new List<a_order_ext>();
        }
        public Boolean Success { get; set; }
        public string Message { get; set; }
        public List<a_order_ext> OrderExts { get; set; }
    }
}
