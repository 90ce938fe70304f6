/*
 * One line of a picking, tied to its header (PickingId) and to an order line (OrderDetailId). It
 * holds the requested Qty and running quantities for wave reservation, picking, DO issue, issue
 * and posting, with completion, sync and post markers and audit fields. It collects the serials
 * picked for it, custom-field values, order transaction details and wave allocations.
 */
namespace Cyrivel.Data.Model
{
    using System;
    using System.Collections.Generic;
    
    public partial class a_picking_detail
    {
        public a_picking_detail()
        {
            // The collections start empty, so serials and allocations can be added to a new line
            // without null checks.
            this.a_order_tran_detail = new HashSet<a_order_tran_detail>();
            this.a_picking_detail_ext = new HashSet<a_picking_detail_ext>();
            this.a_picking_serial = new HashSet<a_picking_serial>();
            this.a_wave_picking_detail_allocation = new HashSet<a_wave_picking_detail_allocation>();
        }
    
        public long PickingDetailId { get; set; }
        public long PickingId { get; set; }
        public long OrderDetailId { get; set; }
        /// <summary>
        /// Nullable, and it is the only item master id column on this row.
        /// </summary>
        public Nullable<int> RegradedItemMasterId { get; set; }
        /// <summary>
        /// Every quantity is a non-nullable decimal that starts at 0, and nothing here keeps
        /// PickedQty or IssuedQty at or below Qty: a line with Qty 10 and PickedQty 12 passes
        /// through this class unchecked.
        /// </summary>
        public decimal Qty { get; set; }
        public decimal WaveReservedQty { get; set; }
        public decimal PickedQty { get; set; }
        public decimal IssuedDOQty { get; set; }
        public decimal IssuedQty { get; set; }
        public decimal PostedQty { get; set; }
        public string Batch { get; set; }
        public string Remark { get; set; }
        public bool IsActive { get; set; }
        /// <summary>
        /// IsCompleted pairs with CompletedDate but has no CompletedBy, unlike the other status
        /// steps.
        /// </summary>
        public bool IsCompleted { get; set; }
        public Nullable<System.DateTime> CompletedDate { get; set; }
        public int CreatedBy { get; set; }
        public System.DateTime CreatedDate { get; set; }
        public Nullable<int> UpdatedBy { get; set; }
        public Nullable<System.DateTime> UpdatedDate { get; set; }
        public Nullable<int> DeactivatedBy { get; set; }
        public Nullable<System.DateTime> DeactivatedDate { get; set; }
        public bool IsSynced { get; set; }
        public Nullable<int> SyncedBy { get; set; }
        public Nullable<System.DateTime> SyncedDate { get; set; }
        public Nullable<int> SyncedCount { get; set; }
        public Nullable<System.DateTime> LastSyncedDate { get; set; }
        public bool IsPosted { get; set; }
        public Nullable<int> PostedBy { get; set; }
        public Nullable<System.DateTime> PostedDate { get; set; }
        /// <summary>
        /// PostedCount is nullable, and null + 1 stays null under lifted arithmetic, so treat null
        /// as 0 before counting.
        /// </summary>
        public Nullable<int> PostedCount { get; set; }
        public Nullable<System.DateTime> LastPostedDate { get; set; }
    
        public virtual a_item_master a_item_master { get; set; }
        public virtual a_order_detail a_order_detail { get; set; }
        public virtual ICollection<a_order_tran_detail> a_order_tran_detail { get; set; }
        public virtual a_picking a_picking { get; set; }
        public virtual ICollection<a_picking_detail_ext> a_picking_detail_ext { get; set; }
        public virtual ICollection<a_picking_serial> a_picking_serial { get; set; }
        public virtual a_user a_user { get; set; }
        public virtual a_user a_user1 { get; set; }
        public virtual a_user a_user2 { get; set; }
        public virtual a_user a_user3 { get; set; }
        public virtual a_user a_user4 { get; set; }
        public virtual ICollection<a_wave_picking_detail_allocation> a_wave_picking_detail_allocation { get; set; }
    }
}
