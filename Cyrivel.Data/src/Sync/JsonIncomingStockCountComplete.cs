/*
 * Pairs a Success flag and a Message with a list of a_stock_count_complete rows; the list is
 * created empty so a fresh instance is never null.
 */
using System;
using System.Collections.Generic;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Sync
{
    public class JsonIncomingStockCountComplete
    {
        public JsonIncomingStockCountComplete()
        {
            StockCountCompletes = new List<a_stock_count_complete>();
        }
        public Boolean Success { get; set; }
        public string Message { get; set; }
        public List<a_stock_count_complete> StockCountCompletes { get; set; }
    }
}
