/*
 * Plain data record for an adjustment, keyed by a long AdjustmentId that j_adjustment_serial rows
 * refer back to, carrying its warehouse, adjustment type, approval progress, status flags and
 * who/when audit fields.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace Cyrivel.Sync.Model
{
    public class j_adjustment
    {
        public j_adjustment()
        {
        }

        public long AdjustmentId { get; set; }
        public int WarehouseId { get; set; }
        public Nullable<int> SubWarehouseId { get; set; }
        public string RefNo { get; set; }
        public int AdjustmentTypeId { get; set; }
        public string Remark { get; set; }
        /// <summary>
        /// Both approval levels are nullable, so a missing value must be handled apart from zero;
        /// nothing here keeps CurrentApprovalLevel at or below TotalApprovalLevel.
        /// </summary>
        public Nullable<int> TotalApprovalLevel { get; set; }
        public Nullable<int> CurrentApprovalLevel { get; set; }
        /// <summary>
        /// The status flags are independent bools; nothing in the class stops IsCancelled,
        /// IsApproved and IsRejected from being true together.
        /// </summary>
        public bool IsActive { get; set; }
        public bool IsCancelled { get; set; }
        public bool IsApproved { get; set; }
        public bool IsRejected { get; set; }
        public string RejectedRemark { get; set; }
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
        /// The sync and post groups each pair a flag with who, first date, a counter and a last
        /// date; the counters are nullable, and in C# null + 1 stays null, so incrementing an unset
        /// count needs explicit handling.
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
    }
}
