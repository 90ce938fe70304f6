using System.Collections.Generic;

namespace Cyrivel.Sync.Model
{
    /// <summary>
    /// Wraps the discrepancy ext rows sent to an edge site, and the list starts empty rather than null.
    /// </summary>
    public class JsonSyncDiscrepancyExt
    {
        public JsonSyncDiscrepancyExt()
        {
            DiscrepancyExts = new List<j_discrepancy_ext>();
        }

        public bool Success { get; set; }
        public string Message { get; set; }
        public List<j_discrepancy_ext> DiscrepancyExts { get; set; }
    }
}
