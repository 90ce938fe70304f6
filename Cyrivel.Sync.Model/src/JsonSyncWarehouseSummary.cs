using System.Collections.Generic;

namespace Cyrivel.Sync.Model
{
    /// <summary>
    /// Wraps the warehouse summary rows sent to an edge site, and the list starts empty rather than null.
    /// </summary>
    public class JsonSyncWarehouseSummary
    {
        public JsonSyncWarehouseSummary()
        {
            WarehouseSummaries = new List<j_warehouse_summary>();
        }

        public bool Success { get; set; }
        public string Message { get; set; }
        public List<j_warehouse_summary> WarehouseSummaries { get; set; }
    }
}
