/*
 * Envelope pairing a success flag and message with a j_user_warehouse_map list, which the
 * constructor starts empty rather than null.
 */
using System.Collections.Generic;

namespace Cyrivel.Sync.Model
{
    public class JsonSyncUserWarehouseMap
    {
        public JsonSyncUserWarehouseMap()
        {
            UserWhMaps = new List<j_user_warehouse_map>();
        }

        public bool Success { get; set; }
        public string Message { get; set; }
        public List<j_user_warehouse_map> UserWhMaps { get; set; }
    }
}
