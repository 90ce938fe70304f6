/*
 * Envelope pairing a success flag and message with a j_item_size list that the constructor starts
 * empty.
 */
using System.Collections.Generic;

namespace Cyrivel.Sync.Model
{
    public class JsonSyncItemSize
    {
        public JsonSyncItemSize()
        {
            ItemSizes = new List<j_item_size>();
        }

        public bool Success { get; set; }
        public string Message { get; set; }
        public List<j_item_size> ItemSizes { get; set; }
    }
}
