using System.Collections.Generic;

namespace Cyrivel.Sync.Model
{
    /// <summary>
    /// Wraps the rfid raw rows sent to an edge site, and the list starts empty rather than null.
    /// </summary>
    public class JsonSyncRfidRaw
    {
        public JsonSyncRfidRaw()
        {
            RfidRaws = new List<j_rfid_raw>();
        }

        public bool Success { get; set; }
        public string Message { get; set; }
        public List<j_rfid_raw> RfidRaws { get; set; }
    }
}
