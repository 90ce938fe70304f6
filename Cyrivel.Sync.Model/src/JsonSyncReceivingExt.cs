using System.Collections.Generic;

namespace Cyrivel.Sync.Model
{
    /// <summary>
    /// Wraps the receiving ext rows sent to an edge site, and the list starts empty rather than null.
    /// </summary>
    public class JsonSyncReceivingExt
    {
        public JsonSyncReceivingExt()
        {
            ReceivingExts = new List<j_receiving_ext>();
        }

        public bool Success { get; set; }
        public string Message { get; set; }
        public List<j_receiving_ext> ReceivingExts { get; set; }
    }
}
