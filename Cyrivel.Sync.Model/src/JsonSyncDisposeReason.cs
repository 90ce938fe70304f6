using System.Collections.Generic;

namespace Cyrivel.Sync.Model
{
    /// <summary>
    /// Wraps the dispose reason rows sent to an edge site, and the list starts empty rather than null.
    /// </summary>
    public class JsonSyncDisposeReason
    {
        public JsonSyncDisposeReason()
        {
            DisposeReasons = new List<j_dispose_reason>();
        }

        public bool Success { get; set; }
        public string Message { get; set; }
        public List<j_dispose_reason> DisposeReasons { get; set; }
    }
}
