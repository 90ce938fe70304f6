using System.Collections.Generic;

namespace Cyrivel.Sync.Model
{
    /// <summary>
    /// Wraps the order detail ext rows sent to an edge site, and the list starts empty rather than null.
    /// </summary>
    public class JsonSyncOrderDetailExt
    {
        public JsonSyncOrderDetailExt()
        {
            OrderDetailExts = new List<j_order_detail_ext>();
        }

        public bool Success { get; set; }
        public string Message { get; set; }
        public List<j_order_detail_ext> OrderDetailExts { get; set; }
    }
}
