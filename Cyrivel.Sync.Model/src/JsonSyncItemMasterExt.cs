/*
 * Envelope pairing a success flag and message with a j_item_master_ext list, which the constructor
 * starts empty rather than null.
 */
using System.Collections.Generic;

namespace Cyrivel.Sync.Model
{
    public class JsonSyncItemMasterExt
    {
        public JsonSyncItemMasterExt()
        {
            ItemMasterExts = new List<j_item_master_ext>();
        }

        public bool Success { get; set; }
        public string Message { get; set; }
        public List<j_item_master_ext> ItemMasterExts { get; set; }
    }
}
