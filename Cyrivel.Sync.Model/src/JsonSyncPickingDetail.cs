using System.Collections.Generic;

namespace Cyrivel.Sync.Model
{
    /// <summary>
    /// Wraps the picking detail rows sent to an edge site, and the list starts empty rather than null.
    /// </summary>
    public class JsonSyncPickingDetail
    {
        public JsonSyncPickingDetail()
        {
            PickingDetails = new List<j_picking_detail>();
        }

        public bool Success { get; set; }
        public string Message { get; set; }
        public List<j_picking_detail> PickingDetails { get; set; }
    }
}
