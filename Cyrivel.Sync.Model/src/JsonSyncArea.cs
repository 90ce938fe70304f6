using System.Collections.Generic;

namespace Cyrivel.Sync.Model
{
    /// <summary>
    /// Wraps the area rows sent to an edge site, and the list starts empty rather than null.
    /// </summary>
    public class JsonSyncArea
    {
        public JsonSyncArea()
        {
            Areas = new List<j_area>();
        }

        public bool Success { get; set; }
        public string Message { get; set; }
        public List<j_area> Areas { get; set; }
    }
}
