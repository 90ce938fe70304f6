/*
 * Holds a Success flag, a Message and a StockCountEntries list of a_stock_count_entry rows, which
 * starts empty so callers can add without a null check.
 */
using System;
using System.Collections.Generic;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Sync
{
    public class JsonIncomingStockCountEntry
    {
        public JsonIncomingStockCountEntry()
        {
            StockCountEntries = new List<a_stock_count_entry>();
        }
        public Boolean Success { get; set; }
        public string Message { get; set; }
        public List<a_stock_count_entry> StockCountEntries { get; set; }
    }
}
