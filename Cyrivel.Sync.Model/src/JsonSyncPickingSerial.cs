using System.Collections.Generic;

namespace Cyrivel.Sync.Model
{
    /// <summary>
    /// Wraps the picking serial rows sent to an edge site, and the list starts empty rather than null.
    /// </summary>
    public class JsonSyncPickingSerial
    {
        public JsonSyncPickingSerial()
        {
            PickingSerials = new List<j_picking_serial>();
        }

        public bool Success { get; set; }
        public string Message { get; set; }
        public List<j_picking_serial> PickingSerials { get; set; }
    }
}
