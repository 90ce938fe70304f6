/*
 * Links a warehouse to an entity, apart from the warehouse's own EntityId. It keeps an active
 * flag, creation and nullable deactivation fields, and virtual references to the entity, the
 * warehouse and two users.
 */
namespace Cyrivel.Data.Model
{
    using System;
    
    public partial class a_warehouse_entity_map
    {
        public int EntityMapId { get; set; }
        public int WarehouseId { get; set; }
        public int EntityId { get; set; }
        public bool IsActive { get; set; }
        public int CreatedBy { get; set; }
        public System.DateTime CreatedDate { get; set; }
        public Nullable<int> DeactivatedBy { get; set; }
        public Nullable<System.DateTime> DeactivatedDate { get; set; }
    
        public virtual a_entity a_entity { get; set; }
        public virtual a_user a_user { get; set; }
        public virtual a_user a_user1 { get; set; }
        public virtual a_warehouse a_warehouse { get; set; }
    }
}
