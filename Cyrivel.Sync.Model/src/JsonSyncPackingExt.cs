using System.Collections.Generic;

namespace Cyrivel.Sync.Model
{
    /// <summary>
    /// Wraps the packing ext rows sent to an edge site, and the list starts empty rather than null.
    /// </summary>
    public class JsonSyncPackingExt
    {
        public JsonSyncPackingExt()
        {
            PackingExts = new List<j_packing_ext>();
        }

        public bool Success { get; set; }
        public string Message { get; set; }
        public List<j_packing_ext> PackingExts { get; set; }
    }
}
