using System.Collections.Generic;

namespace Cyrivel.Sync.Model
{
    /// <summary>
    /// Wraps the grower rows sent to an edge site, and the list starts empty rather than null.
    /// </summary>
    public class JsonSyncGrower
    {
        public JsonSyncGrower()
        {
            Growers = new List<j_grower>();
        }

        public bool Success { get; set; }
        public string Message { get; set; }
        public List<j_grower> Growers { get; set; }
    }
}
