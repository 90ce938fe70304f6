using System.Collections.Generic;

namespace Cyrivel.Sync.Model
{
    /// <summary>
    /// Wraps the write off ext rows sent to an edge site, and the list starts empty rather than null.
    /// </summary>
    public class JsonSyncWriteOffExt
    {
        public JsonSyncWriteOffExt()
        {
            WriteOffExts = new List<j_write_off_ext>();
        }

        public bool Success { get; set; }
        public string Message { get; set; }
        public List<j_write_off_ext> WriteOffExts { get; set; }
    }
}
