/*
 * Holds one stock adjustment header: its warehouse and optional sub-warehouse, its adjustment
 * type, a reference number, remarks and reason, and the audit trail for approval, rejection,
 * cancellation, syncing and posting. Child collections link its serial lines, attachments and
 * order transactions. Reference properties link the type, the warehouses and users. Each status is
 * a boolean with its own who/when fields, and nothing in the class ties a flag to its pair, so
 * both must be set explicitly.
 */
namespace Cyrivel.Data.Model
{
    using System;

    public class a_adjustment
    {
        /// <summary>
        /// Starts each child collection as an empty HashSet, so lines, attachments and order
        /// transactions can be added to a new adjustment without a null check.
        /// </summary>
        public a_adjustment()
        {
            this.a_adjustment_attachment = new System.Collections.Generic.HashSet<a_adjustment_attachment>();
            this.a_adjustment_serial = new System.Collections.Generic.HashSet<a_adjustment_serial>();
            this.a_order_tran = new System.Collections.Generic.HashSet<a_order_tran>();
        }
        public long AdjustmentId { get; set; }
        public int WarehouseId { get; set; }
        /// <summary>
        /// Nullable, so an adjustment may belong to the warehouse with no sub-warehouse.
        /// </summary>
        public Nullable<int> SubWarehouseId { get; set; }
        public string RefNo { get; set; }
        public int AdjustmentTypeId { get; set; }
        public string Remark { get; set; }
        /// <summary>
        /// Both levels are nullable, and nothing in this class keeps CurrentApprovalLevel at or
        /// below TotalApprovalLevel.
        /// </summary>
        public Nullable<int> TotalApprovalLevel { get; set; }
        public Nullable<int> CurrentApprovalLevel { get; set; }
        /// <summary>
        /// These four flags are independent, so the class itself allows any combination of them.
        /// </summary>
        public bool IsActive { get; set; }
        public bool IsCancelled { get; set; }
        public bool IsApproved { get; set; }
        public bool IsRejected { get; set; }
        public string RejectedRemark { get; set; }
        public string Reason { get; set; }
        /// <summary>
        /// Only the creation pair is required; every other ...By/...Date pair is nullable, so null
        /// is a valid value for each.
        /// </summary>
        public int CreatedBy { get; set; }
        public System.DateTime CreatedDate { get; set; }
        public Nullable<int> UpdatedBy { get; set; }
        public Nullable<System.DateTime> UpdatedDate { get; set; }
        public Nullable<int> ApprovedBy { get; set; }
        public Nullable<System.DateTime> ApprovedDate { get; set; }
        public Nullable<int> RejectedBy { get; set; }
        public Nullable<System.DateTime> RejectedDate { get; set; }
        public Nullable<int> CancelledBy { get; set; }
        public Nullable<System.DateTime> CancelledDate { get; set; }
        /// <summary>
        /// Sync keeps SyncedDate, LastSyncedDate and a nullable count side by side; the posting
        /// fields below have the same shape.
        /// </summary>
        public bool IsSynced { get; set; }
        public Nullable<int> SyncedBy { get; set; }
        public Nullable<System.DateTime> SyncedDate { get; set; }
        public Nullable<int> SyncedCount { get; set; }
        public Nullable<System.DateTime> LastSyncedDate { get; set; }
        public bool IsPosted { get; set; }
        public Nullable<int> PostedBy { get; set; }
        public Nullable<System.DateTime> PostedDate { get; set; }
        public Nullable<int> PostedCount { get; set; }
        public Nullable<System.DateTime> LastPostedDate { get; set; }
        public string CountingReferenceCode { get; set; }
        public virtual System.Collections.Generic.ICollection<a_adjustment_attachment> a_adjustment_attachment { get; set; }
        public virtual System.Collections.Generic.ICollection<a_adjustment_serial> a_adjustment_serial { get; set; }
        public virtual System.Collections.Generic.ICollection<a_order_tran> a_order_tran { get; set; }
        public virtual a_adjustment_type a_adjustment_type { get; set; }
        public virtual a_sub_warehouse a_sub_warehouse { get; set; }
        /// <summary>
        /// The numeric suffixes on these seven a_user properties do not by themselves say which
        /// ...By field each one follows, so check the mapping before relying on one.
        /// </summary>
        public virtual a_user a_user { get; set; }
        public virtual a_user a_user1 { get; set; }
        public virtual a_user a_user2 { get; set; }
        public virtual a_user a_user3 { get; set; }
        public virtual a_user a_user4 { get; set; }
        public virtual a_user a_user5 { get; set; }
        public virtual a_user a_user6 { get; set; }
        public virtual a_warehouse a_warehouse { get; set; }
    }
}
