using System.Collections.Generic;

namespace Cyrivel.Sync.Model
{
    /// <summary>
    /// Wraps the discrepancy detail rows sent to an edge site, and the list starts empty rather than null.
    /// </summary>
    public class JsonSyncDiscrepancyDetail
    {
        public JsonSyncDiscrepancyDetail()
        {
            DiscrepancyDetails = new List<j_discrepancy_detail>();
        }

        public bool Success { get; set; }
        public string Message { get; set; }
        public List<j_discrepancy_detail> DiscrepancyDetails { get; set; }
    }
}
