using System.Collections.Generic;

namespace Cyrivel.Sync.Model
{
    /// <summary>
    /// Wraps the stock count rows sent to an edge site, and the list starts empty rather than null.
    /// </summary>
    public class JsonSyncStockCount
    {
        public JsonSyncStockCount()
        {
            StockCounts = new List<j_stock_count>();
        }

        public bool Success { get; set; }
        public string Message { get; set; }
        public List<j_stock_count> StockCounts { get; set; }
    }
}
