/*
 * Plain data record for one serial received on a receiving line, tied by ReceivingDetailId and
 * ItemSerialId. It holds a quantity, three unit costs, and printed, received, putaway and
 * discrepancy flags. It shares the sync and post tracking group of the other records and has no
 * logic.
 */
using System;

namespace Cyrivel.Sync.Model
{
    public class j_receiving_serial
    {

        public j_receiving_serial()
        {
        }

        public long ReceivingSerialId { get; set; }
        public long ReceivingDetailId { get; set; }
        public long ItemSerialId { get; set; }
        public int? Package { get; set; }
        public decimal Qty { get; set; }
        public decimal UnitCost { get; set; }
        public decimal UnitCost2 { get; set; }
        public decimal UnitCost3 { get; set; }


        public bool IsActive { get; set; }

        public bool IsPrinted { get; set; }
        public bool IsReceived { get; set; }
        public bool IsPutaway { get; set; }
        /// <summary>
        /// Unlike the flags around it, IsDiscrepancy has no by and date pair.
        /// </summary>
        public bool IsDiscrepancy { get; set; }
        public int CreatedBy { get; set; }
        public DateTime CreatedDate { get; set; }
        public int? PrintedBy { get; set; }
        public DateTime? PrintedDate { get; set; }
        public int? ReceivedBy { get; set; }
        public DateTime? ReceivedDate { get; set; }
        public int? PutawayBy { get; set; }
        public DateTime? PutawayDate { get; set; }

        /// <summary>
        /// The deactivation stamps are not tied to IsActive, so callers must keep them in step.
        /// </summary>
        public int? DeactivatedBy { get; set; }
        public DateTime? DeactivatedDate { get; set; }
        public string Remarks { get; set; }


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
