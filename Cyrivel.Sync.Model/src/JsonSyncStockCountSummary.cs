using System.Collections.Generic;

namespace Cyrivel.Sync.Model
{
    /// <summary>
    /// Wraps the stock count summary rows sent to an edge site, and the list starts empty rather than null.
    /// </summary>
    public class JsonSyncStockCountSummary
    {
        public JsonSyncStockCountSummary()
        {
            StockCountSummaries = new List<j_stock_count_summary>();
        }

        public bool Success { get; set; }
        public string Message { get; set; }
        public List<j_stock_count_summary> StockCountSummaries { get; set; }
    }
}
