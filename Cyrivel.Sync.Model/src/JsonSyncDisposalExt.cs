using System.Collections.Generic;

namespace Cyrivel.Sync.Model
{
    /// <summary>
    /// Wraps the disposal ext rows sent to an edge site, and the list starts empty rather than null.
    /// </summary>
    public class JsonSyncDisposalExt
    {
        public JsonSyncDisposalExt()
        {
            DisposalExts = new List<j_disposal_ext>();
        }

        public bool Success { get; set; }
        public string Message { get; set; }
        public List<j_disposal_ext> DisposalExts { get; set; }
    }
}
