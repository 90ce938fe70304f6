using System.Collections.Generic;

namespace Cyrivel.Sync.Model
{
    /// <summary>
    /// Wraps the receiving rows sent to an edge site, and the list starts empty rather than null.
    /// </summary>
    public class JsonSyncReceiving
    {
        public JsonSyncReceiving()
        {
            Receivings = new List<j_receiving>();
        }

        public bool Success { get; set; }
        public string Message { get; set; }
        public List<j_receiving> Receivings { get; set; }
    }
}
