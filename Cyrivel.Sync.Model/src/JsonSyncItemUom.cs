using System.Collections.Generic;

namespace Cyrivel.Sync.Model
{
    /// <summary>
    /// Wraps the item uom rows sent to an edge site, and the list starts empty rather than null.
    /// </summary>
    public class JsonSyncItemUom
    {
        public JsonSyncItemUom()
        {
            Uoms = new List<j_item_uom>();
        }

        public bool Success { get; set; }
        public string Message { get; set; }
        public List<j_item_uom> Uoms { get; set; }
    }
}
