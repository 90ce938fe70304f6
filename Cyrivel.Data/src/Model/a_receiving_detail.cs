/*
 * Holds one line of a receiving record: the item and its a_item_uom, a unit price and three unit
 * costs, a set of quantity counters, status flags, audit columns for create, update, deactivate,
 * sync and post, and links to related rows. The constructor fills the four child collections so
 * they start empty rather than null. The single-object links stay null until assigned. Every
 * member is a public get/set property with no checks, so any rule between values must be kept by
 * the code that sets them.
 */
namespace Cyrivel.Data.Model
{
    using System;
    using System.Collections.Generic;
    
    public class a_receiving_detail
    {
        public a_receiving_detail()
        {
            // HashSet compares items with Equals, which this class does not override. Adding the
            // same instance twice keeps one entry, but two separate objects with equal ids are
            // both kept. The setters are public, so this only makes the collections non-null at
            // creation.
            this.a_order_tran_detail = new HashSet<a_order_tran_detail>();
            this.a_receiving_detail_ext = new HashSet<a_receiving_detail_ext>();
            this.a_receiving_detail1 = new HashSet<a_receiving_detail>();
            this.a_receiving_serial = new HashSet<a_receiving_serial>();
        }
    
        public long ReceivingDetailId { get; set; }
        public long ReceivingId { get; set; }
        /// <summary>
        /// Nullable, so a line need not refer to another detail; a_receiving_detail1 and
        /// a_receiving_detail2 are of this same type, which lets details link to one another.
        /// </summary>
        public Nullable<long> RefReceivingDetailId { get; set; }
        public int LineNo { get; set; }
        public int ItemMasterId { get; set; }
        public Nullable<int> ItemUomId { get; set; }
        public decimal UnitPrice { get; set; }
        /// <summary>
        /// Quantities and costs are decimal, so sums stay exact: 0.1 added to 0.2 gives 0.3, where
        /// double would give 0.30000000000000004.
        /// </summary>
        public decimal Qty { get; set; }
        public decimal UnitCost { get; set; }
        public decimal UnitCost2 { get; set; }
        public decimal UnitCost3 { get; set; }
        public decimal GeneratedQty { get; set; }
        public decimal ReceivedQty { get; set; }
        public bool IsReceived { get; set; }
        public decimal PutawayQty { get; set; }
        public decimal DiscrepancyQty { get; set; }
        public decimal PostedQty { get; set; }
        public string Batch { get; set; }
        public string Remark { get; set; }
        public bool IsActive { get; set; }
        public int CreatedBy { get; set; }
        public System.DateTime CreatedDate { get; set; }
        public Nullable<int> UpdatedBy { get; set; }
        public Nullable<System.DateTime> UpdatedDate { get; set; }
        public Nullable<int> DeactivatedBy { get; set; }
        public Nullable<System.DateTime> DeactivatedDate { get; set; }
        public string CtnNumber { get; set; }
        public string SupplierRefNo { get; set; }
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
        public Nullable<long> IntegrationKey { get; set; }
        public decimal ExpectedQty { get; set; }
        public decimal RejectedQty { get; set; }
        public int RecordStatus { get; set; }
        public Nullable<long> NsPOLineID { get; set; }
        public Nullable<short> FlowNo { get; set; }
    
        public virtual a_item_master a_item_master { get; set; }
        public virtual a_item_uom a_item_uom { get; set; }
        public virtual ICollection<a_order_tran_detail> a_order_tran_detail { get; set; }
        public virtual a_receiving a_receiving { get; set; }
        public virtual ICollection<a_receiving_detail_ext> a_receiving_detail_ext { get; set; }
        public virtual ICollection<a_receiving_detail> a_receiving_detail1 { get; set; }
        public virtual a_receiving_detail a_receiving_detail2 { get; set; }
        public virtual ICollection<a_receiving_serial> a_receiving_serial { get; set; }
        /// <summary>
        /// There are five user-id columns and five a_user references, but the numbered suffixes do
        /// not say which reference goes with CreatedBy, UpdatedBy or the others.
        /// </summary>
        public virtual a_user a_user { get; set; }
        public virtual a_user a_user1 { get; set; }
        public virtual a_user a_user2 { get; set; }
        public virtual a_user a_user3 { get; set; }
        public virtual a_user a_user4 { get; set; }
    }
}
