/*
 * Holds one disposal header row for a warehouse. It carries a reference number, remarks and a
 * reason, plus flags for active, cancelled, approved, rejected, synced and posted, each with its
 * user id and time stamp. It links to its extension values, its serial lines, the warehouse and
 * several users. The class only carries data: no member here checks that a flag agrees with its
 * matching user and date fields.
 */
using System;
using System.Collections.Generic;

namespace Cyrivel.Data.Model
{
    public class a_disposal
    {
        public a_disposal()
        {
            // Both child collections start as empty HashSets, so extension or serial rows can be
            // added right after construction without a null check.
            this.a_disposal_ext = new HashSet<a_disposal_ext>();
            this.a_disposal_serial = new HashSet<a_disposal_serial>();
        }

        public int DisposalId { get; set; }
        public int WarehouseId { get; set; }
        public string RefNo { get; set; }
        public string Remark { get; set; }
        public bool IsActive { get; set; }
        public bool IsCancelled { get; set; }
        public bool IsApproved { get; set; }
        public bool IsRejected { get; set; }
        public string RejectedRemark { get; set; }
        public string Reason { get; set; }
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
        public bool IsSynced { get; set; }
        public Nullable<int> SyncedBy { get; set; }
        public Nullable<System.DateTime> SyncedDate { get; set; }
        /// <summary>
        /// SyncedCount and PostedCount are nullable, so a row that has never been counted may hold
        /// null rather than zero; treat null as absent before adding to either.
        /// </summary>
        public Nullable<int> SyncedCount { get; set; }
        public Nullable<System.DateTime> LastSyncedDate { get; set; }
        public bool IsPosted { get; set; }
        public Nullable<int> PostedBy { get; set; }
        public Nullable<System.DateTime> PostedDate { get; set; }
        public Nullable<int> PostedCount { get; set; }
        public Nullable<System.DateTime> LastPostedDate { get; set; }
        public virtual ICollection<a_disposal_ext> a_disposal_ext { get; set; }
        public virtual ICollection<a_disposal_serial> a_disposal_serial { get; set; }
        public virtual a_user a_user { get; set; }
        public virtual a_user a_user1 { get; set; }
        public virtual a_user a_user2 { get; set; }
        public virtual a_user a_user3 { get; set; }
        public virtual a_user a_user4 { get; set; }
        public virtual a_user a_user5 { get; set; }
        /// <summary>
        /// Seven a_user references sit beside seven user-id columns (CreatedBy, UpdatedBy,
        /// ApprovedBy, RejectedBy, CancelledBy, SyncedBy, PostedBy). Nothing in this class ties a
        /// given numbered reference to a given column.
        /// </summary>
        public virtual a_user a_user6 { get; set; }
        public virtual a_warehouse a_warehouse { get; set; }
    }
}
