/*
 * Envelope pairing a success flag and message with a j_item_color list that the constructor starts
 * empty.
 */
using System.Collections.Generic;

namespace Cyrivel.Sync.Model
{
    public class JsonSyncItemColor
    {
        public JsonSyncItemColor()
        {
            Colors = new List<j_item_color>();
        }

        public bool Success { get; set; }
        public string Message { get; set; }
        public List<j_item_color> Colors { get; set; }
    }
}
