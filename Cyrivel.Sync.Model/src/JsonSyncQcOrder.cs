using System.Collections.Generic;

namespace Cyrivel.Sync.Model
{
    /// <summary>
    /// Wraps the qc order rows sent to an edge site, and the list starts empty rather than null.
    /// </summary>
    public class JsonSyncQcOrder
    {
        public JsonSyncQcOrder()
        {
            QcOrders = new List<j_qc_order>();
        }

        public bool Success { get; set; }
        public string Message { get; set; }
        public List<j_qc_order> QcOrders { get; set; }
    }
}
