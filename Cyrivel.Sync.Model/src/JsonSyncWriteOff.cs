using System.Collections.Generic;

namespace Cyrivel.Sync.Model
{
    /// <summary>
    /// Wraps the write off rows sent to an edge site, and the list starts empty rather than null.
    /// </summary>
    public class JsonSyncWriteOff
    {
        public JsonSyncWriteOff()
        {
            WriteOffs = new List<j_write_off>();
        }

        public bool Success { get; set; }
        public string Message { get; set; }
        public List<j_write_off> WriteOffs { get; set; }
    }
}
