/*
 * Holds one line of a wave picking: an item master and unit, decimal Qty and PickedQty, and audit
 * fields. It also has collections of allocations and serials.
 */
namespace Cyrivel.Data.Model
{
    using System;
    using System.Collections.Generic;
    
    public partial class a_wave_picking_detail
    {
        /// <summary>
        /// Initializes both child collections as empty HashSets so allocations and serials can be
        /// added to a new line without null checks.
        /// </summary>
        public a_wave_picking_detail()
        {
            this.a_wave_picking_detail_allocation = new HashSet<a_wave_picking_detail_allocation>();
            this.a_wave_picking_serial = new HashSet<a_wave_picking_serial>();
        }
    
        public long WavePickingDetailId { get; set; }
        public long WavePickingId { get; set; }
        public int ItemMasterId { get; set; }
        public int ItemUomId { get; set; }
        public decimal Qty { get; set; }
        /// <summary>
        /// Qty and PickedQty are independent decimals with no bound between them in this class, and
        /// both may hold fractions such as 2.5.
        /// </summary>
        public decimal PickedQty { get; set; }
        public bool IsActive { get; set; }
        public int CreatedBy { get; set; }
        public System.DateTime CreatedDate { get; set; }
        public Nullable<int> UpdatedBy { get; set; }
        public Nullable<System.DateTime> UpdatedDate { get; set; }
        public Nullable<int> DeactivatedBy { get; set; }
        public Nullable<System.DateTime> DeactivatedDate { get; set; }
    
        public virtual a_item_master a_item_master { get; set; }
        public virtual a_item_uom a_item_uom { get; set; }
        public virtual a_user a_user { get; set; }
        public virtual a_user a_user1 { get; set; }
        public virtual a_user a_user2 { get; set; }
        public virtual a_wave_picking a_wave_picking { get; set; }
        public virtual ICollection<a_wave_picking_detail_allocation> a_wave_picking_detail_allocation { get; set; }
        public virtual ICollection<a_wave_picking_serial> a_wave_picking_serial { get; set; }
    }
}
