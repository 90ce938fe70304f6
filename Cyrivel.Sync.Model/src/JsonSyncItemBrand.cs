/*
 * Envelope pairing a success flag and message with a j_item_brand list that the constructor starts
 * empty.
 */
using System.Collections.Generic;

namespace Cyrivel.Sync.Model
{
    public class JsonSyncItemBrand
    {
        public JsonSyncItemBrand()
        {
            Brands = new List<j_item_brand>();
        }

        public bool Success { get; set; }
        public string Message { get; set; }
        public List<j_item_brand> Brands { get; set; }
    }
}
