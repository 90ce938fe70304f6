using System.Collections.Generic;

namespace Cyrivel.Sync.Model
{
    /// <summary>
    /// Wraps the stock count entry rows sent to an edge site, and the list starts empty rather than null.
    /// </summary>
    public class JsonSyncStockCountEntry
    {
        public JsonSyncStockCountEntry()
        {
            StockCountEntries = new List<j_stock_count_entry>();
        }

        public bool Success { get; set; }
        public string Message { get; set; }
        public List<j_stock_count_entry> StockCountEntries { get; set; }
    }
}
