using System.Collections.Generic;

namespace Cyrivel.Sync.Model
{
    /// <summary>
    /// Wraps the qc serial result rows sent to an edge site, and the list starts empty rather than null.
    /// </summary>
    public class JsonSyncQcSerialResult
    {
        public JsonSyncQcSerialResult()
        {
            QcSerialResults = new List<j_qc_serial_result>();
        }

        public bool Success { get; set; }
        public string Message { get; set; }
        public List<j_qc_serial_result> QcSerialResults { get; set; }
    }
}
