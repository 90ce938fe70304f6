/*
 * Envelope pairing a success flag and message with a j_item_group_ext list, which the constructor
 * starts empty, not null.
 */
using System.Collections.Generic;

namespace Cyrivel.Sync.Model
{
    public class JsonSyncItemGroupExt
    {
        public JsonSyncItemGroupExt()
        {
            ItemGroupExts = new List<j_item_group_ext>();
        }

        public bool Success { get; set; }
        public string Message { get; set; }
        public List<j_item_group_ext> ItemGroupExts { get; set; }
    }
}
