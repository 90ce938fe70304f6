/*
 * A QC order for one warehouse, optionally tied to a receiving (ReceivingId), with a reference
 * number, a remark and flags for completed, approved and cancelled, each with nullable By and Date
 * fields. The serials checked under it live in a_qc_order_serial, which starts empty.
 */
namespace Cyrivel.Data.Model
{
    using System;
    using System.Collections.Generic;
    
    public partial class a_qc_order
    {
        public a_qc_order()
        {
            this.a_qc_order_serial = new HashSet<a_qc_order_serial>();
        }
    
        /// <summary>
        /// The key is an int here, while ReceivingId is a nullable long.
        /// </summary>
        public int QcOrderId { get; set; }
        public int WarehouseId { get; set; }
        public Nullable<long> ReceivingId { get; set; }
        public string RefNo { get; set; }
        public string Remark { get; set; }
        public bool IsActive { get; set; }
        /// <summary>
        /// The three flags are independent, and nothing here stops an order from being both
        /// cancelled and approved, so callers must keep them consistent.
        /// </summary>
        public bool IsCompleted { get; set; }
        public bool IsApproved { get; set; }
        public bool IsCancelled { get; set; }
        public int CreatedBy { get; set; }
        public System.DateTime CreatedDate { get; set; }
        public Nullable<int> CompletedBy { get; set; }
        public Nullable<System.DateTime> CompletedDate { get; set; }
        public Nullable<int> ApprovedBy { get; set; }
        public Nullable<System.DateTime> ApprovedDate { get; set; }
        public Nullable<int> CancelledBy { get; set; }
        public Nullable<System.DateTime> CancelledDate { get; set; }
    
        public virtual ICollection<a_qc_order_serial> a_qc_order_serial { get; set; }
        public virtual a_user a_user { get; set; }
        public virtual a_user a_user1 { get; set; }
        public virtual a_user a_user2 { get; set; }
        public virtual a_user a_user3 { get; set; }
        public virtual a_receiving a_receiving { get; set; }
        public virtual a_warehouse a_warehouse { get; set; }
    }
}
