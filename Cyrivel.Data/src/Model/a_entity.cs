/*
 * Represents an entity within an entity group, identified by code and description, with active
 * state and audit fields. It is the one side for its extension values, a_module_alt_name_detail
 * rows, orders, users, warehouse-entity map rows and warehouses. It points up to its
 * a_entity_group through EntityGroupId.
 */
using System;
using System.Collections.Generic;

namespace Cyrivel.Data.Model
{
    public class a_entity
    {
        public a_entity()
        {
            this.a_entity_ext = new HashSet<a_entity_ext>();
            this.a_module_alt_name_detail = new HashSet<a_module_alt_name_detail>();
            this.a_order = new HashSet<a_order>();
            this.a_user = new HashSet<a_user>();
            this.a_warehouse_entity_map = new HashSet<a_warehouse_entity_map>();
            // All six collections start as empty HashSets, so related rows can be added without
            // null checks.
            this.a_warehouse = new HashSet<a_warehouse>();
        }

        public int EntityId { get; set; }
        public int EntityGroupId { get; set; }
        public string Code { get; set; }
        public string Description { get; set; }
        public bool IsActive { get; set; }
        public int CreatedBy { get; set; }
        public System.DateTime CreatedDate { get; set; }
        public Nullable<int> UpdatedBy { get; set; }
        public Nullable<System.DateTime> UpdatedDate { get; set; }
        public Nullable<int> DeactivatedBy { get; set; }
        public Nullable<System.DateTime> DeactivatedDate { get; set; }
        public virtual ICollection<a_entity_ext> a_entity_ext { get; set; }
        public virtual ICollection<a_module_alt_name_detail> a_module_alt_name_detail { get; set; }
        public virtual ICollection<a_order> a_order { get; set; }
        public virtual ICollection<a_user> a_user { get; set; }
        public virtual ICollection<a_warehouse_entity_map> a_warehouse_entity_map { get; set; }
        public virtual ICollection<a_warehouse> a_warehouse { get; set; }
        public virtual a_entity_group a_entity_group { get; set; }
        /// <summary>
        /// Here a_user is a collection, while a_user1 to a_user3 are single references, so the
        /// unnumbered name is not the same kind of link it is on other model types.
        /// </summary>
        public virtual a_user a_user1 { get; set; }
        public virtual a_user a_user2 { get; set; }
        public virtual a_user a_user3 { get; set; }
    }
}
