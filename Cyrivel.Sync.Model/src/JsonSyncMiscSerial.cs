using System.Collections.Generic;

namespace Cyrivel.Sync.Model
{
    /// <summary>
    /// Wraps the misc serial rows sent to an edge site, and the list starts empty rather than null.
    /// </summary>
    public class JsonSyncMiscSerial
    {
        public JsonSyncMiscSerial()
        {
            MiscSerials = new List<j_misc_serial>();
        }

        public bool Success { get; set; }
        public string Message { get; set; }
        public List<j_misc_serial> MiscSerials { get; set; }
    }
}
