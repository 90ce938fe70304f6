/*
 * Envelope pairing a success flag and message with a j_warehouse_entity_map list, which the
 * constructor starts empty rather than null.
 */
using System.Collections.Generic;

namespace Cyrivel.Sync.Model
{
    public class JsonSyncWarehouseEntityMap
    {
        public JsonSyncWarehouseEntityMap()
        {
            WarehouseEntityMaps = new List<j_warehouse_entity_map>();
        }

        public bool Success { get; set; }
        public string Message { get; set; }
        public List<j_warehouse_entity_map> WarehouseEntityMaps { get; set; }
    }
}
