using System.Collections.Generic;

namespace Cyrivel.Sync.Model
{
    /// <summary>
    /// Wraps the bin summary log rows sent to an edge site, and the list starts empty rather than null.
    /// </summary>
    public class JsonSyncBinSummaryLog
    {
        public JsonSyncBinSummaryLog()
        {
            BinSummaryLogs = new List<j_bin_summary_log>();
        }

        public bool Success { get; set; }
        public string Message { get; set; }
        public List<j_bin_summary_log> BinSummaryLogs { get; set; }
    }
}
