/*
 * Describes a sub-warehouse under one warehouse by code and description, with an active flag and
 * audit and deactivation fields. It links to the adjustments, item serials, item transactions and
 * orders that refer to it.
 */
namespace Cyrivel.Data.Model
{
    using System;
    using System.Collections.Generic;
    
    public partial class a_sub_warehouse
    {
        /// <summary>
        /// Every collection starts as an empty HashSet, so code can add related rows to a new
        /// sub-warehouse at once.
        /// </summary>
        public a_sub_warehouse()
        {
            this.a_adjustment = new HashSet<a_adjustment>();
            this.a_item_serial = new HashSet<a_item_serial>();
            this.a_item_tran = new HashSet<a_item_tran>();
            // a_item_tran and a_item_tran1 are two separate collections of the same type, as are
            // a_order and a_order1, so a row may point here through two different keys; this class
            // does not say which key each set follows.
            this.a_item_tran1 = new HashSet<a_item_tran>();
            this.a_order = new HashSet<a_order>();
            this.a_order1 = new HashSet<a_order>();
        }
    
        public int SubWarehouseId { get; set; }
        public int WarehouseId { get; set; }
        public string Code { get; set; }
        public string Description { get; set; }
        public bool IsActive { get; set; }
        public int CreatedBy { get; set; }
        public System.DateTime CreatedDate { get; set; }
        public Nullable<int> UpdatedBy { get; set; }
        public Nullable<System.DateTime> UpdatedDate { get; set; }
        public Nullable<int> DeactivatedBy { get; set; }
        public Nullable<System.DateTime> DeactivatedDate { get; set; }
    
        public virtual ICollection<a_adjustment> a_adjustment { get; set; }
        public virtual ICollection<a_item_serial> a_item_serial { get; set; }
        public virtual ICollection<a_item_tran> a_item_tran { get; set; }
        public virtual ICollection<a_item_tran> a_item_tran1 { get; set; }
        public virtual ICollection<a_order> a_order { get; set; }
        public virtual ICollection<a_order> a_order1 { get; set; }
        /// <summary>
        /// There are three a_user references beside CreatedBy, UpdatedBy and DeactivatedBy, and
        /// this class does not pair them.
        /// </summary>
        public virtual a_user a_user { get; set; }
        public virtual a_user a_user1 { get; set; }
        public virtual a_user a_user2 { get; set; }
        public virtual a_warehouse a_warehouse { get; set; }
    }
}
