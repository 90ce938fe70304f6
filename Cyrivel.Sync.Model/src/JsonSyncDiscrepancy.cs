using System.Collections.Generic;

namespace Cyrivel.Sync.Model
{
    /// <summary>
    /// Wraps the discrepancy rows sent to an edge site, and the list starts empty rather than null.
    /// </summary>
    public class JsonSyncDiscrepancy
    {
        public JsonSyncDiscrepancy()
        {
            Discrepancies = new List<j_discrepancy>();
        }

        public bool Success { get; set; }
        public string Message { get; set; }
        public List<j_discrepancy> Discrepancies { get; set; }
    }
}
