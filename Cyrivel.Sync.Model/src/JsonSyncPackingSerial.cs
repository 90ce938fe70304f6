using System.Collections.Generic;

namespace Cyrivel.Sync.Model
{
    /// <summary>
    /// Wraps the packing serial rows sent to an edge site, and the list starts empty rather than null.
    /// </summary>
    public class JsonSyncPackingSerial
    {
        public JsonSyncPackingSerial()
        {
            PackingSerials = new List<j_packing_serial>();
        }

        public bool Success { get; set; }
        public string Message { get; set; }
        public List<j_packing_serial> PackingSerials { get; set; }
    }
}
