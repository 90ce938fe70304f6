using System.Collections.Generic;

namespace Cyrivel.Sync.Model
{
    /// <summary>
    /// Wraps the stock count ext rows sent to an edge site, and the list starts empty rather than null.
    /// </summary>
    public class JsonSyncStockCountExt
    {
        public JsonSyncStockCountExt()
        {
            StockCountExts = new List<j_stock_count_ext>();
        }

        public bool Success { get; set; }
        public string Message { get; set; }
        public List<j_stock_count_ext> StockCountExts { get; set; }
    }
}
