using System.Collections.Generic;

namespace Cyrivel.Sync.Model
{
    /// <summary>
    /// Wraps the picking ext rows sent to an edge site, and the list starts empty rather than null.
    /// </summary>
    public class JsonSyncPickingExt
    {
        public JsonSyncPickingExt()
        {
            PickingExts = new List<j_picking_ext>();
        }

        public bool Success { get; set; }
        public string Message { get; set; }
        public List<j_picking_ext> PickingExts { get; set; }
    }
}
