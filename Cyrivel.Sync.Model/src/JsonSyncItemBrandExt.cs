/*
 * Envelope pairing a success flag and message with a j_item_brand_ext list, which the constructor
 * starts empty, not null.
 */
using System.Collections.Generic;

namespace Cyrivel.Sync.Model
{
    public class JsonSyncItemBrandExt
    {
        public JsonSyncItemBrandExt()
        {
            BrandExts = new List<j_item_brand_ext>();
        }

        public bool Success { get; set; }
        public string Message { get; set; }
        public List<j_item_brand_ext> BrandExts { get; set; }
    }
}
