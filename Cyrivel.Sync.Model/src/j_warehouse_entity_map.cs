using System;

namespace Cyrivel.Sync.Model
{
    /// <summary>
    /// Links a warehouse to an additional entity, alongside the warehouse's own EntityId.
    /// </summary>
    public class j_warehouse_entity_map
    {
        public j_warehouse_entity_map()
        {
        }

        public int EntityMapId { get; set; }
        public int WarehouseId { get; set; }
        public int EntityId { get; set; }
        public bool IsActive { get; set; }
        public int CreatedBy { get; set; }
        public System.DateTime CreatedDate { get; set; }
        public Nullable<int> DeactivatedBy { get; set; }
        public Nullable<System.DateTime> DeactivatedDate { get; set; }
    }
}
