using System.Collections.Generic;

namespace Cyrivel.Sync.Model
{
    /// <summary>
    /// Wraps the stock count complete detail rows sent to an edge site, and the list starts empty rather than null.
    /// </summary>
    public class JsonSyncStockCountCompleteDetails
    {
        public JsonSyncStockCountCompleteDetails()
        {
            StockCountCompleteDetails = new List<j_stock_count_complete_detail>();
        }

        public bool Success { get; set; }
        public string Message { get; set; }
        public List<j_stock_count_complete_detail> StockCountCompleteDetails { get; set; }
    }
}
