using System.Collections.Generic;

namespace Cyrivel.Sync.Model
{
    /// <summary>
    /// Wraps the rfid reader rows sent to an edge site, and the list starts empty rather than null.
    /// </summary>
    public class JsonSyncRfidReader
    {
        public JsonSyncRfidReader()
        {
            Readers = new List<j_rfid_reader>();
        }

        public bool Success { get; set; }
        public string Message { get; set; }
        public List<j_rfid_reader> Readers { get; set; }
    }
}
