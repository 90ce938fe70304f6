/*
 * Holds a Success flag, a Message and a StockCountParams list of a_stock_count_parameter rows; the
 * constructor creates the list empty rather than null.
 */
using System;
using System.Collections.Generic;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Sync
{
    public class JsonIncomingStockCountParameter
    {
        public JsonIncomingStockCountParameter()
        {
            StockCountParams = new List<a_stock_count_parameter>();
        }
        public Boolean Success { get; set; }
        public string Message { get; set; }
        public List<a_stock_count_parameter> StockCountParams { get; set; }
    }
}
