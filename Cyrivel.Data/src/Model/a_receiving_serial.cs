/*
 * Records one serialized unit received against a receiving detail, with its quantity, three unit
 * costs and a package number. Printing, receiving, putaway and discrepancy are kept as separate
 * booleans. Each of the first three has its own nullable user and time, while IsDiscrepancy has no
 * such pair. The constructor starts a_item_tran_detail empty so callers can add to it straight
 * away.
 */
namespace Cyrivel.Data.Model
{
    using System;
    using System.Collections.Generic;
    
    public class a_receiving_serial
    {
        public a_receiving_serial()
        {
            this.a_item_tran_detail = new HashSet<a_item_tran_detail>();
        }
    
        public long ReceivingSerialId { get; set; }
        public long ReceivingDetailId { get; set; }
        public long ItemSerialId { get; set; }
        /// <summary>
        /// Nullable, so a serial may have no package number; Qty is decimal and can hold fractional
        /// amounts.
        /// </summary>
        public Nullable<int> Package { get; set; }
        public decimal Qty { get; set; }
        public decimal UnitCost { get; set; }
        public decimal UnitCost2 { get; set; }
        public decimal UnitCost3 { get; set; }
        public bool IsActive { get; set; }
        public bool IsPrinted { get; set; }
        public bool IsReceived { get; set; }
        public bool IsPutaway { get; set; }
        /// <summary>
        /// The flags are set independently, so any combination of them can be stored in an
        /// instance.
        /// </summary>
        public bool IsDiscrepancy { get; set; }
        public int CreatedBy { get; set; }
        public System.DateTime CreatedDate { get; set; }
        public Nullable<int> PrintedBy { get; set; }
        public Nullable<System.DateTime> PrintedDate { get; set; }
        public Nullable<int> ReceivedBy { get; set; }
        public Nullable<System.DateTime> ReceivedDate { get; set; }
        public Nullable<int> PutawayBy { get; set; }
        public Nullable<System.DateTime> PutawayDate { get; set; }
        public Nullable<int> DeactivatedBy { get; set; }
        public Nullable<System.DateTime> DeactivatedDate { get; set; }
        public string Remarks { get; set; }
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
    
        public virtual a_item_serial a_item_serial { get; set; }
        public virtual ICollection<a_item_tran_detail> a_item_tran_detail { get; set; }
        public virtual a_receiving_detail a_receiving_detail { get; set; }
        /// <summary>
        /// There are seven a_user references, matching the seven user-id columns in count, but the
        /// numbered names alone do not show which goes with which.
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
