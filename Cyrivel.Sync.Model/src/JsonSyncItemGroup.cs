/*
 * Envelope pairing a success flag and message with a j_item_group list, which the constructor
 * starts empty, not null.
 */
using System.Collections.Generic;

namespace Cyrivel.Sync.Model
{
    public class JsonSyncItemGroup
    {
        public JsonSyncItemGroup()
        {
            ItemGroups = new List<j_item_group>();
        }

        public bool Success { get; set; }
        public string Message { get; set; }
        public List<j_item_group> ItemGroups { get; set; }
    }
}
