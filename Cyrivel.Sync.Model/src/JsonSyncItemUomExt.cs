using System.Collections.Generic;

namespace Cyrivel.Sync.Model
{
    /// <summary>
    /// Wraps the item uom ext rows sent to an edge site, and the list starts empty rather than null.
    /// </summary>
    public class JsonSyncItemUomExt
    {
        public JsonSyncItemUomExt()
        {
            UomExts = new List<j_item_uom_ext>();
        }

        public bool Success { get; set; }
        public string Message { get; set; }
        public List<j_item_uom_ext> UomExts { get; set; }
    }
}
