/*
 * Link record pairing an item master id with a warehouse id, plus creator and creation date, with
 * no logic.
 */
using System;

namespace Cyrivel.Sync.Model
{
    public class j_sku_warehouse_map
    {
        public long SkuWarehouseMapId { get; set; }
        public int ItemMasterId { get; set; }
        public int WarehouseId { get; set; }
        public int CreatedBy { get; set; }
        public DateTime CreatedDate { get; set; }

        public j_sku_warehouse_map()
        {
        }
    }
}
