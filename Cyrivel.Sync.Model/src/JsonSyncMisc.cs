using System.Collections.Generic;

namespace Cyrivel.Sync.Model
{
    /// <summary>
    /// Wraps the misc rows sent to an edge site, and the list starts empty rather than null.
    /// </summary>
    public class JsonSyncMisc
    {
        public JsonSyncMisc()
        {
            Miscs = new List<j_misc>();
        }

        public bool Success { get; set; }
        public string Message { get; set; }
        public List<j_misc> Miscs { get; set; }
    }
}
