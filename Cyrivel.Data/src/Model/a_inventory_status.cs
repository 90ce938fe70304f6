namespace Cyrivel.Data.Model
{
    using System;
    using System.Collections.Generic;
    
    /// <summary>
    /// An inventory status that received stock is put under, kept per warehouse.
    /// </summary>
    public partial class a_inventory_status
    {
        public int InventoryStatusId { get; set; }
        public int WarehouseId { get; set; }
        public string Code { get; set; }
    
        public virtual a_warehouse a_warehouse { get; set; }
    }
}
