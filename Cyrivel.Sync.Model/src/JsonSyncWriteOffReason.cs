using System.Collections.Generic;

namespace Cyrivel.Sync.Model
{
    /// <summary>
    /// Wraps the write off reason rows sent to an edge site, and the list starts empty rather than null.
    /// </summary>
    public class JsonSyncWriteOffReason
    {
        public JsonSyncWriteOffReason()
        {
            WriteOffReasons = new List<j_write_off_reason>();
        }

        public bool Success { get; set; }
        public string Message { get; set; }
        public List<j_write_off_reason> WriteOffReasons { get; set; }
    }
}
