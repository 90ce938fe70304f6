using System.Collections.Generic;

namespace Cyrivel.Sync.Model
{
    /// <summary>
    /// Wraps the adjustment serial image rows sent to an edge site, and the list starts empty rather than null.
    /// </summary>
    public class JsonSyncAdjustmentSerialImage
    {
        public JsonSyncAdjustmentSerialImage()
        {
            AdjustmentSerialImages = new List<j_adjustment_serial_image>();
        }

        public bool Success { get; set; }
        public string Message { get; set; }
        public List<j_adjustment_serial_image> AdjustmentSerialImages { get; set; }
    }
}
