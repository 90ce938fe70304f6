/*
 * Header of a picking run for one order (OrderId) in one warehouse, with document references,
 * delivery details and lifecycle flags for picked, DO issued, issued, closed, cancelled, synced
 * and posted. Each flag has nullable By and Date fields beside it, and the sync and post steps
 * also keep a count and a last date. Picking details, custom-field values, order transactions and
 * invalid scans hang off the header as child collections.
 */
namespace Cyrivel.Data.Model
{
    using System;
    using System.Collections.Generic;
    
    public partial class a_picking
    {
        public a_picking()
        {
            // The four child collections start as empty HashSets, so a new picking can gather
            // details and extension values without null checks.
            this.a_invalid_scan = new HashSet<a_invalid_scan>();
            this.a_order_tran = new HashSet<a_order_tran>();
            this.a_picking_detail = new HashSet<a_picking_detail>();
            this.a_picking_ext = new HashSet<a_picking_ext>();
        }
    
        public long PickingId { get; set; }
        public int WarehouseId { get; set; }
        public long OrderId { get; set; }
        public string DocType { get; set; }
        public string RefNo { get; set; }
        public Nullable<System.DateTime> DeliveryDate { get; set; }
        public string Transporter { get; set; }
        public string Remark { get; set; }
        public string Reason { get; set; }
        /// <summary>
        /// Nullable, so a picking can exist with no delivery order linked; a_delivery_order is the
        /// matching navigation.
        /// </summary>
        public Nullable<long> DeliveryOrderId { get; set; }
        public bool IsActive { get; set; }
        /// <summary>
        /// The status flags are independent booleans; nothing in this class stops IsClosed and
        /// IsCancelled from both being true or forces the steps into order, so callers must keep
        /// the lifecycle consistent.
        /// </summary>
        public bool IsPicked { get; set; }
        public bool IsIssuedDO { get; set; }
        public bool IsIssued { get; set; }
        public bool IsClosed { get; set; }
        public bool IsCancelled { get; set; }
        public int CreatedBy { get; set; }
        public System.DateTime CreatedDate { get; set; }
        public Nullable<int> UpdatedBy { get; set; }
        public Nullable<System.DateTime> UpdatedDate { get; set; }
        public Nullable<int> PickedBy { get; set; }
        public Nullable<System.DateTime> PickedDate { get; set; }
        public Nullable<int> IssuedDOBy { get; set; }
        public Nullable<System.DateTime> IssuedDODate { get; set; }
        public Nullable<int> IssuedBy { get; set; }
        public Nullable<System.DateTime> IssuedDate { get; set; }
        public Nullable<int> ClosedBy { get; set; }
        public Nullable<System.DateTime> ClosedDate { get; set; }
        public Nullable<int> CancelledBy { get; set; }
        public Nullable<System.DateTime> CancelledDate { get; set; }
        public bool IsSynced { get; set; }
        public Nullable<int> SyncedBy { get; set; }
        public Nullable<System.DateTime> SyncedDate { get; set; }
        /// <summary>
        /// SyncedCount and PostedCount are nullable, and C# lifted arithmetic turns null + 1 into
        /// null, so code that counts must treat null as 0 first to get 1.
        /// </summary>
        public Nullable<int> SyncedCount { get; set; }
        public Nullable<System.DateTime> LastSyncedDate { get; set; }
        public bool IsPosted { get; set; }
        public Nullable<int> PostedBy { get; set; }
        public Nullable<System.DateTime> PostedDate { get; set; }
        public Nullable<int> PostedCount { get; set; }
        public Nullable<System.DateTime> LastPostedDate { get; set; }
        public Nullable<int> AreaId { get; set; }
        public Nullable<int> PickerUserId { get; set; }
    
        public virtual a_delivery_order a_delivery_order { get; set; }
        public virtual ICollection<a_invalid_scan> a_invalid_scan { get; set; }
        public virtual a_order a_order { get; set; }
        public virtual ICollection<a_order_tran> a_order_tran { get; set; }
        public virtual ICollection<a_picking_detail> a_picking_detail { get; set; }
        public virtual ICollection<a_picking_ext> a_picking_ext { get; set; }
        public virtual a_user a_user { get; set; }
        public virtual a_user a_user1 { get; set; }
        public virtual a_user a_user2 { get; set; }
        /// <summary>
        /// The numbered a_user properties differ only by suffix; this class does not say which user
        /// id field each one follows.
        /// </summary>
        public virtual a_user a_user3 { get; set; }
        public virtual a_user a_user4 { get; set; }
        public virtual a_user a_user5 { get; set; }
        public virtual a_user a_user6 { get; set; }
        public virtual a_user a_user7 { get; set; }
        public virtual a_user a_user8 { get; set; }
        public virtual a_warehouse a_warehouse { get; set; }
    }
}
