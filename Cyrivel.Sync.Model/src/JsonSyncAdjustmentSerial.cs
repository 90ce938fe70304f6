using System.Collections.Generic;

namespace Cyrivel.Sync.Model
{
    /// <summary>
    /// Wraps the adjustment serial rows sent to an edge site, and the list starts empty rather than null.
    /// </summary>
    public class JsonSyncAdjustmentSerial
    {
        public JsonSyncAdjustmentSerial()
        {
            AdjustmentSerials = new List<j_adjustment_serial>();
        }

        public bool Success { get; set; }
        public string Message { get; set; }
        public List<j_adjustment_serial> AdjustmentSerials { get; set; }
    }
}
