/*
 * Maps a warehouse to a price type and records who created the link and when. It has virtual
 * references to the price type, one user and the warehouse.
 */
namespace Cyrivel.Data.Model
{
    using System;
    
    public partial class a_warehouse_price_type_map
    {
        public int WarehousePriceTypeMapId { get; set; }
        public int WarehouseId { get; set; }
        public int PriceTypeId { get; set; }
        public int CreatedBy { get; set; }
        public System.DateTime CreatedDate { get; set; }
    
        public virtual a_price_type a_price_type { get; set; }
        public virtual a_user a_user { get; set; }
        public virtual a_warehouse a_warehouse { get; set; }
    }
}
