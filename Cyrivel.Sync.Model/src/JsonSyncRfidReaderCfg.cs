using System.Collections.Generic;

namespace Cyrivel.Sync.Model
{
    /// <summary>
    /// Wraps the rfid reader cfg rows sent to an edge site, and the list starts empty rather than null.
    /// </summary>
    public class JsonSyncRfidReaderCfg
    {
        public JsonSyncRfidReaderCfg()
        {
            ReaderCfgs = new List<j_rfid_reader_cfg>();
        }

        public bool Success { get; set; }
        public string Message { get; set; }
        public List<j_rfid_reader_cfg> ReaderCfgs { get; set; }
    }
}
