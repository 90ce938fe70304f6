using System.Collections.Generic;

namespace Cyrivel.Sync.Model
{
    /// <summary>
    /// Wraps the stock count parameter rows sent to an edge site, and the list starts empty rather than null.
    /// </summary>
    public class JsonSyncStockCountParameter
    {
        public JsonSyncStockCountParameter()
        {
            StockCountParams = new List<j_stock_count_parameter>();
        }

        public bool Success { get; set; }
        public string Message { get; set; }
        public List<j_stock_count_parameter> StockCountParams { get; set; }
    }
}
