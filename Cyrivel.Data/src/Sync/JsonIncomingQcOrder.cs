/*
 * Carries Success, Message and a list of a_qc_order records. The constructor gives QcOrders an
 * empty list so it starts non-null.
 */
using System;
using System.Collections.Generic;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Sync
{
    public class JsonIncomingQcOrder
    {
        public JsonIncomingQcOrder()
        {
            QcOrders = new List<a_qc_order>();
        }
        public Boolean Success { get; set; }
        public string Message { get; set; }
        public List<a_qc_order> QcOrders { get; set; }
    }
}
