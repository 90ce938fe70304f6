/*
 * Wraps a WarehouseSummaries list of a_warehouse_summary rows with a Success flag and a Message;
 * the constructor builds the list empty so it starts non-null.
 */
using System;
using System.Collections.Generic;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Sync
{
    public class JsonIncomingWarehouseSummary
    {
        public JsonIncomingWarehouseSummary()
        {
            WarehouseSummaries = new List<a_warehouse_summary>();
        }
        public Boolean Success { get; set; }
        public string Message { get; set; }
        public List<a_warehouse_summary> WarehouseSummaries { get; set; }
    }
}
