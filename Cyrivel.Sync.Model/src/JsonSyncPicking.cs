using System.Collections.Generic;

namespace Cyrivel.Sync.Model
{
    /// <summary>
    /// Wraps the picking rows sent to an edge site, and the list starts empty rather than null.
    /// </summary>
    public class JsonSyncPicking
    {
        public JsonSyncPicking()
        {
            Pickings = new List<j_picking>();
        }

        public bool Success { get; set; }
        public string Message { get; set; }
        public List<j_picking> Pickings { get; set; }
    }
}
