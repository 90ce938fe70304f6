using System.Collections.Generic;

namespace Cyrivel.Sync.Model
{
    /// <summary>
    /// Wraps the qc order serial rows sent to an edge site, and the list starts empty rather than null.
    /// </summary>
    public class JsonSyncQcOrderSerial
    {
        public JsonSyncQcOrderSerial()
        {
            QcOrderSerials = new List<j_qc_order_serial>();
        }

        public bool Success { get; set; }
        public string Message { get; set; }
        public List<j_qc_order_serial> QcOrderSerials { get; set; }
    }
}
