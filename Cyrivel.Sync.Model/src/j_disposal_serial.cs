/*
 * One serial line of a disposal, linking the int DisposalId to a long ItemSerialId and a
 * DisposeReasonId. It adds an optional quantity, a completion flag, and sync and post tracking
 * fields.
 */
using System;

namespace Cyrivel.Sync.Model
{
    public class j_disposal_serial
    {
        public j_disposal_serial() { }

        public int DisposalSerialId { get; set; }
        public int DisposalId { get; set; }
        public long ItemSerialId { get; set; }
        /// <summary>
        /// DisposeQty is a nullable decimal, so it stays null rather than 0 when it is not set.
        /// </summary>
        public decimal? DisposeQty { get; set; }
        /// <summary>
        /// DisposeReasonId is a non-nullable int, so every line carries a reason id, which is 0 if
        /// it is never assigned.
        /// </summary>
        public int DisposeReasonId { get; set; }
        public string Remark { get; set; }
        public bool IsActive { get; set; }
        public bool IsCompleted { get; set; }
        public int CreatedBy { get; set; }
        public DateTime CreatedDate { get; set; }
        public int? CompletedBy { get; set; }
        public DateTime? CompletedDate { get; set; }
        public int? DeactivatedBy { get; set; }
        public DateTime? DeactivatedDate { get; set; }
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
