/*
 * Holds a Success flag, a Message and a list of a_warehouse_summary_log rows; the constructor sets
 * that list empty so a new instance never starts with null.
 */
using System;
using System.Collections.Generic;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Sync
{
    public class JsonIncomingWarehouseSummaryLog
    {
        public JsonIncomingWarehouseSummaryLog()
        {
            WarehouseSummaryLogs = new List<a_warehouse_summary_log>();
        }
        public Boolean Success { get; set; }
        public string Message { get; set; }
        public List<a_warehouse_summary_log> WarehouseSummaryLogs { get; set; }
    }
}
