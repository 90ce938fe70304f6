/*
 * Holds a Success flag, a Message and a StockCountVendorBals list of a_stock_count_vendor_balance
 * rows, which the constructor creates empty rather than leaving it null.
 */
using System;
using System.Collections.Generic;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Sync
{
    public class JsonIncomingStockCountVendorBalance
    {
        public JsonIncomingStockCountVendorBalance()
        {
            StockCountVendorBals = new List<a_stock_count_vendor_balance>();
        }
        public Boolean Success { get; set; }
        public string Message { get; set; }
        public List<a_stock_count_vendor_balance> StockCountVendorBals { get; set; }
    }
}
