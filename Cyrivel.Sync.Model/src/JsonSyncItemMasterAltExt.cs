/*
 * Envelope pairing a success flag and message with a j_item_master_alt_ext list, which the
 * constructor starts empty rather than null.
 */
using System.Collections.Generic;

namespace Cyrivel.Sync.Model
{
    public class JsonSyncItemMasterAltExt
    {
        public JsonSyncItemMasterAltExt()
        {
            ItemMasterAltExts = new List<j_item_master_alt_ext>();
        }

        public bool Success { get; set; }
        public string Message { get; set; }
        public List<j_item_master_alt_ext> ItemMasterAltExts { get; set; }
    }
}
