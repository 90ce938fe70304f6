using System.Collections.Generic;

namespace Cyrivel.Sync.Model
{
    /// <summary>
    /// Wraps the zone summary rows sent to an edge site, and the list starts empty rather than null.
    /// </summary>
    public class JsonSyncZoneSummary
    {
        public JsonSyncZoneSummary()
        {
            ZoneSummaries = new List<j_zone_summary>();
        }

        public bool Success { get; set; }
        public string Message { get; set; }
        public List<j_zone_summary> ZoneSummaries { get; set; }
    }
}
