/*
 * Pairs a Success flag and a Message with a StockCountParamExts list of
 * a_stock_count_parameter_ext rows, which the constructor starts empty so it is non-null.
 */
using System;
using System.Collections.Generic;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Sync
{
    public class JsonIncomingStockCountParameterExt
    {
        public JsonIncomingStockCountParameterExt()
        {
            StockCountParamExts = new List<a_stock_count_parameter_ext>();
        }
        public Boolean Success { get; set; }
        public string Message { get; set; }
        public List<a_stock_count_parameter_ext> StockCountParamExts { get; set; }
    }
}
