/*
 * Wraps a list of a_stock_count_ext rows with a Success flag and a Message; the constructor sets
 * that list empty so it begins non-null.
 */
using System;
using System.Collections.Generic;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Sync
{
    public class JsonIncomingStockCountExt
    {
        public JsonIncomingStockCountExt()
        {
            StockCountExts = new List<a_stock_count_ext>();
        }
        public Boolean Success { get; set; }
        public string Message { get; set; }
        public List<a_stock_count_ext> StockCountExts { get; set; }
    }
}
