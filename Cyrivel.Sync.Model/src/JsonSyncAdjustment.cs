using System.Collections.Generic;

namespace Cyrivel.Sync.Model
{
    /// <summary>
    /// Wraps the adjustment rows sent to an edge site, and the list starts empty rather than null.
    /// </summary>
    public class JsonSyncAdjustment
    {
        public JsonSyncAdjustment()
        {
            Adjustments = new List<j_adjustment>();
        }

        public bool Success { get; set; }
        public string Message { get; set; }
        public List<j_adjustment> Adjustments { get; set; }
    }
}
