using System.Collections.Generic;

namespace Cyrivel.Sync.Model
{
    /// <summary>
    /// Wraps the order detail rows sent to an edge site, and the list starts empty rather than null.
    /// </summary>
    public class JsonSyncOrderDetail
    {
        public JsonSyncOrderDetail()
        {
            OrderDetails = new List<j_order_detail>();
        }

        public bool Success { get; set; }
        public string Message { get; set; }
        public List<j_order_detail> OrderDetails { get; set; }
    }
}
