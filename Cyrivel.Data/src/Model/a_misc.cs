/*
 * Describes a miscellaneous document at one warehouse, with a string Type, a reference and an
 * optional document date. It has optional links to an order, a customer and a vendor, and keeps
 * its lines in a_misc_detail. Besides flags for closed, cancelled, disposed and completed, it
 * tracks syncing and posting. Each of these two has a flag, a user and date, a counter and a last
 * date.
 */
namespace Cyrivel.Data.Model
{
    using System;
    using System.Collections.Generic;
    
    public partial class a_misc
    {
        public a_misc()
        {
            // Both collections start empty, so a new document can take lines and order transaction
            // records without a null check.
            this.a_misc_detail = new HashSet<a_misc_detail>();
            this.a_order_tran = new HashSet<a_order_tran>();
        }
    
        public long MiscId { get; set; }
        public int WarehouseId { get; set; }
        public string RefNo { get; set; }
        public string Type { get; set; }
        public Nullable<System.DateTime> DocDate { get; set; }
        public Nullable<long> OrderId { get; set; }
        public Nullable<int> CustomerId { get; set; }
        public Nullable<int> VendorId { get; set; }
        public string Remark { get; set; }
        public string Remark2 { get; set; }
        public string Reason { get; set; }
        public bool IsActive { get; set; }
        public bool IsClosed { get; set; }
        public bool IsCancelled { get; set; }
        public bool IsDisposed { get; set; }
        public bool IsCompleted { get; set; }
        public int CreatedBy { get; set; }
        public System.DateTime CreatedDate { get; set; }
        public Nullable<int> UpdatedBy { get; set; }
        public Nullable<System.DateTime> UpdatedDate { get; set; }
        public Nullable<int> ClosedBy { get; set; }
        public Nullable<System.DateTime> ClosedDate { get; set; }
        public Nullable<int> CancelledBy { get; set; }
        public Nullable<System.DateTime> CancelledDate { get; set; }
        /// <summary>
        /// IsPicked and IsIssued are bool?, so each has three states. A test such as "== true"
        /// treats null as not set, while "!= false" treats null as set.
        /// </summary>
        public Nullable<bool> IsPicked { get; set; }
        public Nullable<bool> IsIssued { get; set; }
        public bool IsSynced { get; set; }
        public Nullable<int> SyncedBy { get; set; }
        public Nullable<System.DateTime> SyncedDate { get; set; }
        /// <summary>
        /// SyncedCount is int?, so a document that has never been counted holds null, not 0.
        /// SyncedDate and LastSyncedDate are separate fields, so two sync dates are held side by
        /// side, and the posting fields below follow the same pattern.
        /// </summary>
        public Nullable<int> SyncedCount { get; set; }
        public Nullable<System.DateTime> LastSyncedDate { get; set; }
        public bool IsPosted { get; set; }
        public Nullable<int> PostedBy { get; set; }
        public Nullable<System.DateTime> PostedDate { get; set; }
        public Nullable<int> PostedCount { get; set; }
        public Nullable<System.DateTime> LastPostedDate { get; set; }
        public string ExternPoNo { get; set; }
    
        public virtual a_customer a_customer { get; set; }
        public virtual ICollection<a_misc_detail> a_misc_detail { get; set; }
        public virtual ICollection<a_order_tran> a_order_tran { get; set; }
        public virtual a_order a_order { get; set; }
        /// <summary>
        /// Six a_user references match the six user id fields in number, but nothing here pairs
        /// them by name.
        /// </summary>
        public virtual a_user a_user { get; set; }
        public virtual a_user a_user1 { get; set; }
        public virtual a_user a_user2 { get; set; }
        public virtual a_user a_user3 { get; set; }
        public virtual a_user a_user4 { get; set; }
        public virtual a_user a_user5 { get; set; }
        public virtual a_vendor a_vendor { get; set; }
        public virtual a_warehouse a_warehouse { get; set; }
    }
}
