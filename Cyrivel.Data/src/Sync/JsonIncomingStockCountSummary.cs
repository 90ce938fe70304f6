/*
 * Carries a Success flag, a Message and a StockCountSummaries list of a_stock_count_summary rows;
 * the list is built empty, so it starts non-null.
 */
using System;
using System.Collections.Generic;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Sync
{
    public class JsonIncomingStockCountSummary
    {
        public JsonIncomingStockCountSummary()
        {
            StockCountSummaries = new List<a_stock_count_summary>();
        }
        public Boolean Success { get; set; }
        public string Message { get; set; }
        public List<a_stock_count_summary> StockCountSummaries { get; set; }
    }
}
