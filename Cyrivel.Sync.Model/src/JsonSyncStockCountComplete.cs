using System.Collections.Generic;

namespace Cyrivel.Sync.Model
{
    /// <summary>
    /// Wraps the stock count complete rows sent to an edge site, and the list starts empty rather than null.
    /// </summary>
    public class JsonSyncStockCountComplete
    {
        public JsonSyncStockCountComplete()
        {
            StockCountCompletes = new List<j_stock_count_complete>();
        }

        public bool Success { get; set; }
        public string Message { get; set; }
        public List<j_stock_count_complete> StockCountCompletes { get; set; }
    }
}
