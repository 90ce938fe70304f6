using System.Collections.Generic;

namespace Cyrivel.Sync.Model
{
    /// <summary>
    /// Wraps the stock count parameter ext rows sent to an edge site, and the list starts empty rather than null.
    /// </summary>
    public class JsonSyncStockCountParameterExt
    {
        public JsonSyncStockCountParameterExt()
        {
            StockCountParamExts = new List<j_stock_count_parameter_ext>();
        }

        public bool Success { get; set; }
        public string Message { get; set; }
        public List<j_stock_count_parameter_ext> StockCountParamExts { get; set; }
    }
}
