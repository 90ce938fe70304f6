/*
 * Describes one numbered line of an a_misc document, with an item master, a unit of measure and a
 * quantity. It also has optional picked, issued and posted quantities and the same sync and post
 * tracking as the header. Its serials are held in a_misc_serial, and related order transaction
 * lines in a_order_tran_detail.
 */
namespace Cyrivel.Data.Model
{
    using System;
    using System.Collections.Generic;
    
    public partial class a_misc_detail
    {
        public a_misc_detail()
        {
            // Both collections start as empty HashSets, so serials and order transaction lines can
            // be added to a new line without a null check.
            this.a_order_tran_detail = new HashSet<a_order_tran_detail>();
            this.a_misc_serial = new HashSet<a_misc_serial>();
        }
    
        public long MiscDetailId { get; set; }
        public long MiscId { get; set; }
        public int LineNo { get; set; }
        public int ItemMasterId { get; set; }
        public int ItemUomId { get; set; }
        public decimal Qty { get; set; }
        public string Remark { get; set; }
        public bool IsActive { get; set; }
        public int CreatedBy { get; set; }
        public System.DateTime CreatedDate { get; set; }
        public Nullable<int> UpdatedBy { get; set; }
        public Nullable<System.DateTime> UpdatedDate { get; set; }
        public Nullable<int> DeactivatedBy { get; set; }
        public Nullable<System.DateTime> DeactivatedDate { get; set; }
        /// <summary>
        /// PickedQty, IssuedQty and PostedQty are nullable, so a line with nothing recorded holds
        /// null rather than 0. Totals over them need a default, as in PickedQty ?? 0.
        /// </summary>
        public Nullable<decimal> PickedQty { get; set; }
        public Nullable<decimal> IssuedQty { get; set; }
        public Nullable<decimal> PostedQty { get; set; }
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
    
        public virtual a_item_master a_item_master { get; set; }
        public virtual a_item_uom a_item_uom { get; set; }
        public virtual a_misc a_misc { get; set; }
        public virtual ICollection<a_order_tran_detail> a_order_tran_detail { get; set; }
        public virtual ICollection<a_misc_serial> a_misc_serial { get; set; }
        /// <summary>
        /// Five a_user references stand against five user id fields, CreatedBy, UpdatedBy,
        /// DeactivatedBy, SyncedBy and PostedBy, with no pairing stated.
        /// </summary>
        public virtual a_user a_user { get; set; }
        public virtual a_user a_user1 { get; set; }
        public virtual a_user a_user2 { get; set; }
        public virtual a_user a_user3 { get; set; }
        public virtual a_user a_user4 { get; set; }
    }
}
