using System.Collections.Generic;

namespace Cyrivel.Sync.Model
{
    /// <summary>
    /// Wraps the write off serial rows sent to an edge site, and the list starts empty rather than null.
    /// </summary>
    public class JsonSyncWriteOffSerial
    {
        public JsonSyncWriteOffSerial()
        {
            WriteOffSerials = new List<j_write_off_serial>();
        }

        public bool Success { get; set; }
        public string Message { get; set; }
        public List<j_write_off_serial> WriteOffSerials { get; set; }
    }
}
