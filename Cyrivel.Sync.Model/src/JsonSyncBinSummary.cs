using System.Collections.Generic;

namespace Cyrivel.Sync.Model
{
    /// <summary>
    /// Wraps the bin summary rows sent to an edge site, and the list starts empty rather than null.
    /// </summary>
    public class JsonSyncBinSummary
    {
        public JsonSyncBinSummary()
        {
            BinSummaries = new List<j_bin_summary>();
        }

        public bool Success { get; set; }
        public string Message { get; set; }
        public List<j_bin_summary> BinSummaries { get; set; }
    }
}
