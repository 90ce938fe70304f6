/*
 * Envelope pairing a success flag and message with a j_item_master list, which the constructor
 * starts empty, not null.
 */
using System.Collections.Generic;

namespace Cyrivel.Sync.Model
{
    public class JsonSyncItemMasters
    {
        public JsonSyncItemMasters()
        {
            ItemMasters = new List<j_item_master>();
        }

        public bool Success { get; set; }
        public string Message { get; set; }
        public List<j_item_master> ItemMasters { get; set; }
    }
}
