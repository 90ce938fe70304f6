/*
 * Envelope pairing a success flag and message with a j_item_master_alt list, which the constructor
 * starts empty rather than null.
 */
using System.Collections.Generic;

namespace Cyrivel.Sync.Model
{
    public class JsonSyncItemMasterAlt
    {
        public JsonSyncItemMasterAlt()
        {
            ItemMasterAlts = new List<j_item_master_alt>();
        }

        public bool Success { get; set; }
        public string Message { get; set; }
        public List<j_item_master_alt> ItemMasterAlts { get; set; }
    }
}
