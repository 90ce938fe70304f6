using System.Collections.Generic;

namespace Cyrivel.Sync.Model
{
    /// <summary>
    /// Wraps the discrepancy serial rows sent to an edge site, and the list starts empty rather than null.
    /// </summary>
    public class JsonSyncDiscrepancySerial
    {
        public JsonSyncDiscrepancySerial()
        {
            DiscrepancySerials = new List<j_discrepancy_serial>();
        }

        public bool Success { get; set; }
        public string Message { get; set; }
        public List<j_discrepancy_serial> DiscrepancySerials { get; set; }
    }
}
