using System.Collections.Generic;

namespace Cyrivel.Sync.Model
{
    /// <summary>
    /// Wraps the disposal rows sent to an edge site, and the list starts empty rather than null.
    /// </summary>
    public class JsonSyncDisposal
    {
        public JsonSyncDisposal()
        {
            Disposals = new List<j_disposal>();
        }

        public bool Success { get; set; }
        public string Message { get; set; }
        public List<j_disposal> Disposals { get; set; }
    }
}
