/*
 * Envelope pairing a success flag and message with a j_item_master_bin list, which the constructor
 * starts empty rather than null.
 */
using System.Collections.Generic;

namespace Cyrivel.Sync.Model
{
    public class JsonSyncItemMasterBin
    {
        public JsonSyncItemMasterBin()
        {
            ItemMasterBins = new List<j_item_master_bin>();
        }

        public bool Success { get; set; }
        public string Message { get; set; }
        public List<j_item_master_bin> ItemMasterBins { get; set; }
    }
}
