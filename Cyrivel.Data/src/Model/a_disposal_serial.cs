/*
 * Holds one serial line of a disposal: the item serial (a long id), the quantity and the dispose
 * reason, with completion, deactivation, sync and post status and their user ids and times. It
 * links up to the disposal header, the reason and the item serial, and down to its images and to
 * a_item_tran_detail rows.
 */
using System;
using System.Collections.Generic;

namespace Cyrivel.Data.Model
{
    public class a_disposal_serial
    {
        public a_disposal_serial()
        {
            this.a_disposal_serial_image = new HashSet<a_disposal_serial_image>();
            // Images and a_item_tran_detail rows start as empty HashSets, so children can be added
            // without a null check.
            this.a_item_tran_detail = new HashSet<a_item_tran_detail>();
        }

        public int DisposalSerialId { get; set; }
        public int DisposalId { get; set; }
        public long ItemSerialId { get; set; }
        /// <summary>
        /// DisposeQty is a nullable decimal, so a line may carry no quantity at all, and a quantity
        /// such as 0.5 is kept unrounded.
        /// </summary>
        public Nullable<decimal> DisposeQty { get; set; }
        public int DisposeReasonId { get; set; }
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
        public virtual a_disposal a_disposal { get; set; }
        public virtual a_dispose_reason a_dispose_reason { get; set; }
        public virtual ICollection<a_disposal_serial_image> a_disposal_serial_image { get; set; }
        public virtual ICollection<a_item_tran_detail> a_item_tran_detail { get; set; }
        public virtual a_item_serial a_item_serial { get; set; }
        public virtual a_user a_user { get; set; }
        public virtual a_user a_user1 { get; set; }
        public virtual a_user a_user2 { get; set; }
        public virtual a_user a_user3 { get; set; }
        /// <summary>
        /// Five a_user references match the five user-id columns only in count; this class does not
        /// say which reference follows which column.
        /// </summary>
        public virtual a_user a_user4 { get; set; }
    }
}
