/*
 * Represents one order line: an item and unit of measure at a LineNo under a long OrderId. It
 * carries several price fields, a decimal quantity for each stage, and its own active, sync and
 * posting state. It owns the line's extension values, transaction details and picking details.
 */
namespace Cyrivel.Data.Model
{
    using System;
    using System.Collections.Generic;
    
    public class a_order_detail
    {
        /// <summary>
        /// The three collections start empty, never null, on a fresh line.
        /// </summary>
        public a_order_detail()
        {
            this.a_order_detail_ext = new HashSet<a_order_detail_ext>();
            this.a_order_tran_detail = new HashSet<a_order_tran_detail>();
            this.a_picking_detail = new HashSet<a_picking_detail>();
        }
    
        public long OrderDetailId { get; set; }
        public long OrderId { get; set; }
        public int LineNo { get; set; }
        public int ItemMasterId { get; set; }
        public int ItemUomId { get; set; }
        public Nullable<int> CustomerSpecialRequestId { get; set; }
        public decimal UnitPrice { get; set; }
        public decimal UnitPrice2 { get; set; }
        public decimal UnitPrice3 { get; set; }
        /// <summary>
        /// Quantities are decimal, so fractional amounts like 2.5 are allowed, and each starts at 0
        /// on a new instance. The class does not keep ReservedQty, PickedQty or IssuedQty within
        /// Qty.
        /// </summary>
        public decimal Qty { get; set; }
        public decimal ReservedQty { get; set; }
        public decimal PickedQty { get; set; }
        public decimal IssuedDOQty { get; set; }
        public decimal IssuedQty { get; set; }
        public decimal PostedQty { get; set; }
        public string Remark { get; set; }
        public bool IsActive { get; set; }
        public int CreatedBy { get; set; }
        public System.DateTime CreatedDate { get; set; }
        public Nullable<int> UpdatedBy { get; set; }
        public Nullable<System.DateTime> UpdatedDate { get; set; }
        public Nullable<int> DeactivatedBy { get; set; }
        public Nullable<System.DateTime> DeactivatedDate { get; set; }
        public bool IsSynced { get; set; }
        public Nullable<int> SyncedBy { get; set; }
        public Nullable<System.DateTime> SyncedDate { get; set; }
        /// <summary>
        /// Here the fields are SyncedCount and LastSyncedDate, where a_order uses SyncCount and
        /// SyncUpdatedDate, so code copying between the two must map the names by hand.
        /// </summary>
        public Nullable<int> SyncedCount { get; set; }
        public Nullable<System.DateTime> LastSyncedDate { get; set; }
        public bool IsPosted { get; set; }
        public Nullable<int> PostedBy { get; set; }
        public Nullable<System.DateTime> PostedDate { get; set; }
        public Nullable<int> PostedCount { get; set; }
        public Nullable<System.DateTime> LastPostedDate { get; set; }
        public Nullable<long> IntegrationKey { get; set; }
        public Nullable<long> IntegrationKey2 { get; set; }
        /// <summary>
        /// A string kept apart from the int LineNo; neither is computed from the other.
        /// </summary>
        public string ExternLineNo { get; set; }
        /// <summary>
        /// The price fields are stored values that the class never computes. For Qty 3 and
        /// UnitPrice 2.50, TotalPrice holds whatever was last assigned, not 7.50.
        /// </summary>
        public decimal ActualUnitPrice { get; set; }
        public decimal ActualTotalPrice { get; set; }
        public decimal BaseUnitPrice { get; set; }
        public decimal TotalPrice { get; set; }
        /// <summary>
        /// Nullable, unlike the other quantities, so null and 0 are different states.
        /// </summary>
        public Nullable<decimal> CarryQty { get; set; }
    
        public virtual a_customer_special_request a_customer_special_request { get; set; }
        public virtual a_item_master a_item_master { get; set; }
        public virtual a_item_uom a_item_uom { get; set; }
        public virtual a_order a_order { get; set; }
        public virtual ICollection<a_order_detail_ext> a_order_detail_ext { get; set; }
        public virtual ICollection<a_order_tran_detail> a_order_tran_detail { get; set; }
        public virtual ICollection<a_picking_detail> a_picking_detail { get; set; }
        public virtual a_user a_user { get; set; }
        public virtual a_user a_user1 { get; set; }
        public virtual a_user a_user2 { get; set; }
        public virtual a_user a_user3 { get; set; }
        public virtual a_user a_user4 { get; set; }
    }
}
