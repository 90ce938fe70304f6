/*
 * Envelope pairing a success flag and message with a j_warehouse_price_type_map list, which the
 * constructor starts empty rather than null on creation.
 */
using System.Collections.Generic;

namespace Cyrivel.Sync.Model
{
    public class JsonSyncWarehousePriceTypeMap
    {
        public JsonSyncWarehousePriceTypeMap()
        {
            WarehousePriceTypeMaps = new List<j_warehouse_price_type_map>();
        }

        public bool Success { get; set; }
        public string Message { get; set; }
        public List<j_warehouse_price_type_map> WarehousePriceTypeMaps { get; set; }
    }
}
