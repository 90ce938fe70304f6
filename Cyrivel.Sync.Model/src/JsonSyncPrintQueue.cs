using System.Collections.Generic;

namespace Cyrivel.Sync.Model
{
    /// <summary>
    /// Wraps the printing queue rows sent to an edge site, and the list starts empty rather than null.
    /// </summary>
    public class JsonSyncPrintQueue
    {
        public JsonSyncPrintQueue()
        {
            PrintQueues = new List<j_printing_queue>();
        }

        public bool Success { get; set; }
        public string Message { get; set; }
        public List<j_printing_queue> PrintQueues { get; set; }
    }
}
