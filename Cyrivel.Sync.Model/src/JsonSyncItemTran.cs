using System.Collections.Generic;

namespace Cyrivel.Sync.Model
{
    /// <summary>
    /// Wraps the item tran rows sent to an edge site, and the list starts empty rather than null.
    /// </summary>
    public class JsonSyncItemTran
    {
        public JsonSyncItemTran()
        {
            ItemTrans = new List<j_item_tran>();
        }

        public bool Success { get; set; }
        public string Message { get; set; }
        public List<j_item_tran> ItemTrans { get; set; }
    }
}
