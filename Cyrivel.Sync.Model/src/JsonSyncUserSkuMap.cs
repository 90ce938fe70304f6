/*
 * Envelope pairing a success flag and message with a j_user_sku_map list, which the constructor
 * starts empty, not null.
 */
using System.Collections.Generic;

namespace Cyrivel.Sync.Model
{
    public class JsonSyncUserSkuMap
    {
        public JsonSyncUserSkuMap()
        {
            UserSkuMaps = new List<j_user_sku_map>();
        }

        public bool Success { get; set; }
        public string Message { get; set; }
        public List<j_user_sku_map> UserSkuMaps { get; set; }
    }
}
