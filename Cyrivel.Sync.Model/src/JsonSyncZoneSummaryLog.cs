using System.Collections.Generic;

namespace Cyrivel.Sync.Model
{
    /// <summary>
    /// Wraps the zone summary log rows sent to an edge site, and the list starts empty rather than null.
    /// </summary>
    public class JsonSyncZoneSummaryLog
    {
        public JsonSyncZoneSummaryLog()
        {
            ZoneSummaryLogs = new List<j_zone_summary_log>();
        }

        public bool Success { get; set; }
        public string Message { get; set; }
        public List<j_zone_summary_log> ZoneSummaryLogs { get; set; }
    }
}
