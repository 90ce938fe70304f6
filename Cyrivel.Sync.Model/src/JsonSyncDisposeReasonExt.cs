using System.Collections.Generic;

namespace Cyrivel.Sync.Model
{
    /// <summary>
    /// Wraps the dispose reason ext rows sent to an edge site, and the list starts empty rather than null.
    /// </summary>
    public class JsonSyncDisposeReasonExt
    {
        public JsonSyncDisposeReasonExt()
        {
            DisposeReasonExts = new List<j_dispose_reason_ext>();
        }

        public bool Success { get; set; }
        public string Message { get; set; }
        public List<j_dispose_reason_ext> DisposeReasonExts { get; set; }
    }
}
