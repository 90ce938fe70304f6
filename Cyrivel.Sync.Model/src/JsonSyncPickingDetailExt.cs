using System.Collections.Generic;

namespace Cyrivel.Sync.Model
{
    /// <summary>
    /// Wraps the picking detail ext rows sent to an edge site, and the list starts empty rather than null.
    /// </summary>
    public class JsonSyncPickingDetailExt
    {
        public JsonSyncPickingDetailExt()
        {
            PickingDetailExts = new List<j_picking_detail_ext>();
        }

        public bool Success { get; set; }
        public string Message { get; set; }
        public List<j_picking_detail_ext> PickingDetailExts { get; set; }
    }
}
