using System.Collections.Generic;

namespace Cyrivel.Sync.Model
{
    /// <summary>
    /// Wraps the rfid reader log rows sent to an edge site, and the list starts empty rather than null.
    /// </summary>
    public class JsonSyncRfidReaderLog
    {
        public JsonSyncRfidReaderLog()
        {
            ReaderLogs = new List<j_rfid_reader_log>();
        }

        public bool Success { get; set; }
        public string Message { get; set; }
        public List<j_rfid_reader_log> ReaderLogs { get; set; }
    }
}
