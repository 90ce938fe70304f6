using System.Collections.Generic;

namespace Cyrivel.Sync.Model
{
    /// <summary>
    /// Wraps the order ext rows sent to an edge site, and the list starts empty rather than null.
    /// </summary>
    public class JsonSyncOrderExt
    {
        public JsonSyncOrderExt()
        {
            OrderExts = new List<j_order_ext>();
        }

        public bool Success { get; set; }
        public string Message { get; set; }
        public List<j_order_ext> OrderExts { get; set; }
    }
}
