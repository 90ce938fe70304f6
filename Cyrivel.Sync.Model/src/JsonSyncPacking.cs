using System.Collections.Generic;

namespace Cyrivel.Sync.Model
{
    /// <summary>
    /// Wraps the packing rows sent to an edge site, and the list starts empty rather than null.
    /// </summary>
    public class JsonSyncPacking
    {
        public JsonSyncPacking()
        {
            Packings = new List<j_packing>();
        }

        public bool Success { get; set; }
        public string Message { get; set; }
        public List<j_packing> Packings { get; set; }
    }
}
