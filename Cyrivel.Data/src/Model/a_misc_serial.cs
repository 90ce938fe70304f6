/*
 * Ties a quantity of one item serial to a misc line, with creation, update and deactivation audit
 * fields. It has the same sync and post tracking as its line and header. Its a_item_tran_detail
 * collection lists the transaction lines that refer back to it through MiscSerialId.
 */
namespace Cyrivel.Data.Model
{
    using System;
    using System.Collections.Generic;
    
    public partial class a_misc_serial
    {
        public a_misc_serial()
        {
            // The collection is an empty HashSet at construction, so a new serial row lists no
            // transaction lines until some are added.
            this.a_item_tran_detail = new HashSet<a_item_tran_detail>();
        }
    
        public long MiscSerialId { get; set; }
        public long MiscDetailId { get; set; }
        public long ItemSerialId { get; set; }
        /// <summary>
        /// Qty is a non-nullable decimal, so a new instance starts at 0 until it is set.
        /// </summary>
        public decimal Qty { get; set; }
        public bool IsActive { get; set; }
        public string Remark { get; set; }
        public int CreatedBy { get; set; }
        public System.DateTime CreatedDate { get; set; }
        public Nullable<int> UpdatedBy { get; set; }
        public Nullable<System.DateTime> UpdatedDate { get; set; }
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
    
        public virtual a_item_serial a_item_serial { get; set; }
        public virtual ICollection<a_item_tran_detail> a_item_tran_detail { get; set; }
        public virtual a_misc_detail a_misc_detail { get; set; }
        /// <summary>
        /// Five a_user references stand beside CreatedBy, UpdatedBy, DeactivatedBy, SyncedBy and
        /// PostedBy, and the suffix does not say which goes with which.
        /// </summary>
        public virtual a_user a_user { get; set; }
        public virtual a_user a_user1 { get; set; }
        public virtual a_user a_user2 { get; set; }
        public virtual a_user a_user3 { get; set; }
        public virtual a_user a_user4 { get; set; }
    }
}
