using System.Collections.Generic;

namespace Cyrivel.Sync.Model
{
    /// <summary>
    /// Wraps the stat rows sent to an edge site, and the list starts empty rather than null.
    /// </summary>
    public class JsonSyncStat
    {
        public JsonSyncStat()
        {
            Stats = new List<j_stat>();
        }

        public bool Success { get; set; }
        public string Message { get; set; }
        public List<j_stat> Stats { get; set; }
    }
}
