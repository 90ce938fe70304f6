using System.Collections.Generic;

namespace Cyrivel.Sync.Model
{
    /// <summary>
    /// Wraps the warehouse summary log rows sent to an edge site, and the list starts empty rather than null.
    /// </summary>
    public class JsonSyncWarehouseSummaryLog
    {
        public JsonSyncWarehouseSummaryLog()
        {
            WarehouseSummaryLogs = new List<j_warehouse_summary_log>();
        }

        public bool Success { get; set; }
        public string Message { get; set; }
        public List<j_warehouse_summary_log> WarehouseSummaryLogs { get; set; }
    }
}
