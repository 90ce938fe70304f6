/*
 * Envelope pairing a success flag and message with a j_item_sub_group list, which the constructor
 * starts empty, not null.
 */
using System.Collections.Generic;

namespace Cyrivel.Sync.Model
{
    public class JsonSyncItemSubGroup
    {
        public JsonSyncItemSubGroup()
        {
            ItemSubGrps = new List<j_item_sub_group>();
        }

        public bool Success { get; set; }
        public string Message { get; set; }
        public List<j_item_sub_group> ItemSubGrps { get; set; }
    }
}
