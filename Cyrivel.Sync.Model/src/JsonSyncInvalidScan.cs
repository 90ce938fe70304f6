using System.Collections.Generic;

namespace Cyrivel.Sync.Model
{
    /// <summary>
    /// Wraps the invalid scan rows sent to an edge site, and the list starts empty rather than null.
    /// </summary>
    public class JsonSyncInvalidScan
    {
        public JsonSyncInvalidScan()
        {
            InvalidScans = new List<j_invalid_scan>();
        }

        public bool Success { get; set; }
        public string Message { get; set; }
        public List<j_invalid_scan> InvalidScans { get; set; }
    }
}
