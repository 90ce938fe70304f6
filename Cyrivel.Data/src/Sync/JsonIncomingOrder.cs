/*
 * Holds Success, Message and a list of a_order records. The constructor gives Orders an empty list
 * so it starts non-null.
 */
using System;
using System.Collections.Generic;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Sync
{
    public class JsonIncomingOrder
    {
        public JsonIncomingOrder()
        {
            Orders = new List<a_order>();
        }
        public Boolean Success { get; set; }
        public string Message { get; set; }
        public List<a_order> Orders { get; set; }
    }
}
