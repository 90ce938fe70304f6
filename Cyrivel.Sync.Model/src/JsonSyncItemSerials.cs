using System.Collections.Generic;

namespace Cyrivel.Sync.Model
{
    /// <summary>
    /// Wraps the item serial rows sent to an edge site, and the list starts empty rather than null.
    /// </summary>
    public class JsonSyncItemSerials
    {
        public JsonSyncItemSerials()
        {
            ItemSerials = new List<j_item_serial>();
        }

        public bool Success { get; set; }
        public string Message { get; set; }
        public List<j_item_serial> ItemSerials { get; set; }
    }
}
