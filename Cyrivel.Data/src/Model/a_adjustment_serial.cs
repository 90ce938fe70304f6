/*
 * Holds one line of a stock adjustment, which ties an item serial to its parent adjustment through
 * AdjustmentId and an int LineNo. Each line has its own quantities, batch and remark. It also
 * keeps its own completion, deactivation, approval, rejection, sync and posting status, separate
 * from the header's. Child collections link images, item transaction details and order transaction
 * details to the line.
 */
namespace Cyrivel.Data.Model
{
    using System;

    public class a_adjustment_serial
    {
        /// <summary>
        /// Child collections start as empty HashSets, so images and transaction details can be
        /// added to a new line without a null check.
        /// </summary>
        public a_adjustment_serial()
        {
            this.a_adjustment_serial_image = new System.Collections.Generic.HashSet<a_adjustment_serial_image>();
            this.a_item_tran_detail = new System.Collections.Generic.HashSet<a_item_tran_detail>();
            this.a_order_tran_detail = new System.Collections.Generic.HashSet<a_order_tran_detail>();
        }
        public long AdjustmentSerialId { get; set; }
        public long AdjustmentId { get; set; }
        /// <summary>
        /// LineNo is a plain int, and the class does not keep it unique within an adjustment.
        /// </summary>
        public int LineNo { get; set; }
        public long ItemSerialId { get; set; }
        /// <summary>
        /// All three quantities are nullable and stored separately; nothing here derives
        /// QtyToAdjust, so OriginalQty 10 and NewQty 7 leave QtyToAdjust unset unless code writes
        /// it.
        /// </summary>
        public Nullable<decimal> OriginalQty { get; set; }
        public Nullable<decimal> NewQty { get; set; }
        public Nullable<decimal> QtyToAdjust { get; set; }
        public string Batch { get; set; }
        public string Remark { get; set; }
        public bool IsActive { get; set; }
        public bool IsCompleted { get; set; }
        public int CreatedBy { get; set; }
        public System.DateTime CreatedDate { get; set; }
        public Nullable<int> CompletedBy { get; set; }
        public Nullable<System.DateTime> CompletedDate { get; set; }
        public Nullable<int> DeactivatedBy { get; set; }
        public Nullable<System.DateTime> DeactivatedDate { get; set; }
        /// <summary>
        /// Line approval and rejection are separate from the header's flags, so a line and its
        /// adjustment can hold different states.
        /// </summary>
        public bool IsApproved { get; set; }
        public Nullable<int> ApprovedBy { get; set; }
        public Nullable<System.DateTime> ApprovedDate { get; set; }
        public bool IsRejected { get; set; }
        public Nullable<int> RejectedBy { get; set; }
        public Nullable<System.DateTime> RejectedDate { get; set; }
        public string RejectedRemark { get; set; }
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

        public virtual a_adjustment a_adjustment { get; set; }
        public virtual System.Collections.Generic.ICollection<a_adjustment_serial_image> a_adjustment_serial_image { get; set; }
        public virtual System.Collections.Generic.ICollection<a_item_tran_detail> a_item_tran_detail { get; set; }
        public virtual System.Collections.Generic.ICollection<a_order_tran_detail> a_order_tran_detail { get; set; }
        public virtual a_item_serial a_item_serial { get; set; }
        /// <summary>
        /// The suffixes on these seven a_user properties do not show which ...By field each one
        /// follows.
        /// </summary>
        public virtual a_user a_user { get; set; }
        public virtual a_user a_user1 { get; set; }
        public virtual a_user a_user2 { get; set; }
        public virtual a_user a_user3 { get; set; }
        public virtual a_user a_user4 { get; set; }
        public virtual a_user a_user5 { get; set; }
        public virtual a_user a_user6 { get; set; }
    }
}
