/*
 * Links an item to a warehouse by their ids and records the creator and time; its own key is a
 * long while both linked ids are ints.
 */
namespace Cyrivel.Data.Model
{
    using System;
    
    public class a_sku_warehouse_map
    {
        public long SkuWarehouseMapId { get; set; }
        public int ItemMasterId { get; set; }
        public int WarehouseId { get; set; }
        public int CreatedBy { get; set; }
        public System.DateTime CreatedDate { get; set; }
    
        public virtual a_item_master a_item_master { get; set; }
        public virtual a_user a_user { get; set; }
        public virtual a_warehouse a_warehouse { get; set; }
    }
}
