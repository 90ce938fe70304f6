using System.Collections.Generic;

namespace Cyrivel.Sync.Model
{
    /// <summary>
    /// Wraps the adjustment type rows sent to an edge site, and the list starts empty rather than null.
    /// </summary>
    public class JsonSyncAdjustmentType
    {
        public JsonSyncAdjustmentType()
        {
            AdjustmentTypes = new List<j_adjustment_type>();
        }

        public bool Success { get; set; }
        public string Message { get; set; }
        public List<j_adjustment_type> AdjustmentTypes { get; set; }
    }
}
