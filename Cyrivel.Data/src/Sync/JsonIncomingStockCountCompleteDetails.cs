/*
 * Carries a Success flag, a Message and a list of a_stock_count_complete_detail rows; the class
 * name is plural, and the constructor starts the list empty instead of null.
 */
using System;
using System.Collections.Generic;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Sync
{
    public class JsonIncomingStockCountCompleteDetails
    {
        public JsonIncomingStockCountCompleteDetails()
        {
            StockCountCompleteDetails = new List<a_stock_count_complete_detail>();
        }
        public Boolean Success { get; set; }
        public string Message { get; set; }
        public List<a_stock_count_complete_detail> StockCountCompleteDetails { get; set; }
    }
}
