using System.Collections.Generic;

namespace Cyrivel.Sync.Model
{
    /// <summary>
    /// Wraps the qc reason rows sent to an edge site, and the list starts empty rather than null.
    /// </summary>
    public class JsonSyncQcReason
    {
        public JsonSyncQcReason()
        {
            QcReasons = new List<j_qc_reason>();
        }

        public bool Success { get; set; }
        public string Message { get; set; }
        public List<j_qc_reason> QcReasons { get; set; }
    }
}
