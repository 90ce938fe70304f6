/*
 * Holds a Success flag, a Message and a list of a_stock_count rows, which the constructor sets to
 * an empty list rather than null.
 */
using System;
using System.Collections.Generic;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Sync
{
    public class JsonIncomingStockCount
    {
        public JsonIncomingStockCount()
        {
            StockCounts = new List<a_stock_count>();
        }
        public Boolean Success { get; set; }
        public string Message { get; set; }
        public List<a_stock_count> StockCounts { get; set; }
    }
}
