/*
 * Envelope pairing a success flag and message with a j_item_master_history list, which the
 * constructor starts empty rather than null.
 */
using System.Collections.Generic;

namespace Cyrivel.Sync.Model
{
    public class JsonSyncItemMasterHistory
    {
        public JsonSyncItemMasterHistory()
        {
            ItemMasterHistories = new List<j_item_master_history>();
        }

        public bool Success { get; set; }
        public string Message { get; set; }
        public List<j_item_master_history> ItemMasterHistories { get; set; }
    }
}
