using System.Collections.Generic;

namespace Cyrivel.Sync.Model
{
    /// <summary>
    /// Wraps the order rows sent to an edge site, and the list starts empty rather than null.
    /// </summary>
    public class JsonSyncOrder
    {
        public JsonSyncOrder()
        {
            Orders = new List<j_order>();
        }

        public bool Success { get; set; }
        public string Message { get; set; }
        public List<j_order> Orders { get; set; }
    }
}
