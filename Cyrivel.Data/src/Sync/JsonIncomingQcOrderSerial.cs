/*
 * Holds a Success flag, a Message text and a list of a_qc_order_serial records. The constructor
 * starts QcOrderSerials as an empty list, so it is not null initially.
 */
using System;
using System.Collections.Generic;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Sync
{
    public class JsonIncomingQcOrderSerial
    {
        public JsonIncomingQcOrderSerial()
        {
            QcOrderSerials = new List<a_qc_order_serial>();
        }
        public Boolean Success { get; set; }
        public string Message { get; set; }
        public List<a_qc_order_serial> QcOrderSerials { get; set; }
    }
}
