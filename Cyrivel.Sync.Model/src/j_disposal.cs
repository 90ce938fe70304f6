/*
 * Header record for a disposal in one warehouse, carrying a reference number and remark. Approval,
 * rejection and cancellation are separate booleans, each with its own by and date pair, and a
 * rejection also has its own remark. Sync and post tracking fields follow, each group with a count
 * and a last date.
 */
using System;

namespace Cyrivel.Sync.Model
{
    public class j_disposal
    {
        public j_disposal() { }

        public int DisposalId { get; set; }
        public int WarehouseId { get; set; }
        public string RefNo { get; set; }
        public string Remark { get; set; }
        public bool IsActive { get; set; }
        public bool IsCancelled { get; set; }
        /// <summary>
        /// IsApproved and IsRejected are stored independently, and both default to false on a new
        /// instance.
        /// </summary>
        public bool IsApproved { get; set; }
        public bool IsRejected { get; set; }
        public string RejectedRemark { get; set; }
        public int CreatedBy { get; set; }
        public DateTime CreatedDate { get; set; }
        public int? UpdatedBy { get; set; }
        public DateTime? UpdatedDate { get; set; }
        public int? ApprovedBy { get; set; }
        public DateTime? ApprovedDate { get; set; }
        public int? RejectedBy { get; set; }
        public DateTime? RejectedDate { get; set; }
        public int? CancelledBy { get; set; }
        public DateTime? CancelledDate { get; set; }
        public bool IsSynced { get; set; }
        public int? SyncedBy { get; set; }
        public DateTime? SyncedDate { get; set; }
        public int? SyncedCount { get; set; }
        public DateTime? LastSyncedDate { get; set; }
        public bool IsPosted { get; set; }
        public int? PostedBy { get; set; }
        public DateTime? PostedDate { get; set; }
        public int? PostedCount { get; set; }
        public DateTime? LastPostedDate { get; set; }
    }
}
