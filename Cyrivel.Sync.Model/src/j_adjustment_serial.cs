/*
 * Plain record for one line of an adjustment, linked to its j_adjustment header by AdjustmentId
 * and numbered by LineNo, naming an item serial with quantities. It carries the same sync and post
 * bookkeeping fields as the header.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace Cyrivel.Sync.Model
{
    public class j_adjustment_serial
    {
        public j_adjustment_serial()
        {
        }

        public long AdjustmentSerialId { get; set; }
        public long AdjustmentId { get; set; }
        public int LineNo { get; set; }
        public long ItemSerialId { get; set; }
        /// <summary>
        /// No relation among OriginalQty, NewQty and QtyToAdjust is kept by this class; each is set
        /// on its own and any may be null.
        /// </summary>
        public Nullable<decimal> OriginalQty { get; set; }
        public Nullable<decimal> NewQty { get; set; }
        public string Remark { get; set; }
        public bool IsActive { get; set; }
        public bool IsCompleted { get; set; }
        public int CreatedBy { get; set; }
        public System.DateTime CreatedDate { get; set; }
        public Nullable<int> CompletedBy { get; set; }
        public Nullable<System.DateTime> CompletedDate { get; set; }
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
        public Nullable<int> PostedCount { get; set; }
        public Nullable<System.DateTime> LastPostedDate { get; set; }

        /// <summary>
        /// Sits apart from the sync/post block; null here means no value rather than zero.
        /// </summary>
        public Nullable<decimal> QtyToAdjust { get; set; }
    }
}
