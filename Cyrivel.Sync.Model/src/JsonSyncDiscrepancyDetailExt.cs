using System.Collections.Generic;

namespace Cyrivel.Sync.Model
{
    /// <summary>
    /// Wraps the discrepancy detail ext rows sent to an edge site, and the list starts empty rather than null.
    /// </summary>
    public class JsonSyncDiscrepancyDetailExt
    {
        public JsonSyncDiscrepancyDetailExt()
        {
            DiscrepancyDetailExts = new List<j_discrepancy_detail_ext>();
        }

        public bool Success { get; set; }
        public string Message { get; set; }
        public List<j_discrepancy_detail_ext> DiscrepancyDetailExts { get; set; }
    }
}
