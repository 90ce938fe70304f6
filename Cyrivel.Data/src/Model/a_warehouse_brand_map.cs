/*
 * Links a warehouse to an item brand with an active flag, creation fields and nullable
 * deactivation fields. It has virtual references to the brand and the warehouse.
 */
namespace Cyrivel.Data.Model
{
    using System;
    
    public partial class a_warehouse_brand_map
    {
        public int WarehouseBrandMapId { get; set; }
        public int WarehouseId { get; set; }
        public int ItemBrandId { get; set; }
        public bool IsActive { get; set; }
        public int CreatedBy { get; set; }
        public System.DateTime CreatedDate { get; set; }
        public Nullable<int> DeactivatedBy { get; set; }
        public Nullable<System.DateTime> DeactivatedDate { get; set; }
    
        public virtual a_item_brand a_item_brand { get; set; }
        public virtual a_warehouse a_warehouse { get; set; }
    }
}
