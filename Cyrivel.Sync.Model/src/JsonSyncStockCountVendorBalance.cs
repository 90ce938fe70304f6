using System.Collections.Generic;

namespace Cyrivel.Sync.Model
{
    /// <summary>
    /// Wraps the stock count vendor balance rows sent to an edge site, and the list starts empty rather than null.
    /// </summary>
    public class JsonSyncStockCountVendorBalance
    {
        public JsonSyncStockCountVendorBalance()
        {
            StockCountVendorBals = new List<j_stock_count_vendor_balance>();
        }

        public bool Success { get; set; }
        public string Message { get; set; }
        public List<j_stock_count_vendor_balance> StockCountVendorBals { get; set; }
    }
}
