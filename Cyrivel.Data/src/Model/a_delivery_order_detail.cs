/*
 * One line of a delivery order: an item (ItemMasterId) with an optional unit of measure, the
 * quantity sent and running quantities received, put away, loaned, returned and posted, plus its
 * own sync and post tracking. Serial rows in a_delivery_order_serial split the line into single
 * tracked pieces. Discrepancy details and order transaction details refer back to the line through
 * their collections.
 */
using System;
using System.Collections.Generic;

namespace Cyrivel.Data.Model
{
    public partial class a_delivery_order_detail
    {
        public a_delivery_order_detail()
        {
            this.a_delivery_order_serial = new HashSet<a_delivery_order_serial>();
            this.a_discrepancy_detail = new HashSet<a_discrepancy_detail>();
            this.a_order_tran_detail = new HashSet<a_order_tran_detail>();
        }
    
        public long DeliveryOrderDetailId { get; set; }
        public long DeliveryOrderId { get; set; }
        public int ItemMasterId { get; set; }
        /// <summary>
        /// Nullable, so a line may have no unit and then its a_item_uom reference is null.
        /// </summary>
        public Nullable<int> ItemUomId { get; set; }
        /// <summary>
        /// All quantities are decimal, so fractional amounts fit; nothing here keeps ReceivedQty,
        /// PutawayQty or the others at or below Qty, so such limits are up to the caller.
        /// </summary>
        public decimal Qty { get; set; }
        public decimal ReceivedQty { get; set; }
        public decimal PutawayQty { get; set; }
        public decimal LoanQty { get; set; }
        public decimal ReturnQty { get; set; }
        public decimal PostedQty { get; set; }
        public string Remarks { get; set; }
        public bool IsSynced { get; set; }
        public Nullable<int> SyncedBy { get; set; }
        public Nullable<System.DateTime> SyncedDate { get; set; }
        /// <summary>
        /// Named SyncedCount here, while a_delivery_order names the same kind of counter SyncCount;
        /// it is nullable, so null + 1 stays null.
        /// </summary>
        public Nullable<int> SyncedCount { get; set; }
        public Nullable<System.DateTime> SyncUpdatedDate { get; set; }
        public bool IsPosted { get; set; }
        public Nullable<int> PostedBy { get; set; }
        public Nullable<System.DateTime> PostedDate { get; set; }
        public Nullable<int> PostedCount { get; set; }
        public Nullable<System.DateTime> LastPostedDate { get; set; }
        /// <summary>
        /// Pallet serial (a_item_serial.ItemSerialId) the line was sent on; null for loose stock.
        /// </summary>
        public Nullable<long> PalletId { get; set; }
    
        public virtual a_delivery_order a_delivery_order { get; set; }
        public virtual ICollection<a_delivery_order_serial> a_delivery_order_serial { get; set; }
        public virtual ICollection<a_discrepancy_detail> a_discrepancy_detail { get; set; }
        public virtual a_item_master a_item_master { get; set; }
        public virtual a_item_uom a_item_uom { get; set; }
        /// <summary>
        /// Two user references, matching the two ...By ids on this line (SyncedBy and PostedBy);
        /// their names do not say which is which.
        /// </summary>
        public virtual a_user a_user { get; set; }
        public virtual a_user a_user1 { get; set; }
        public virtual ICollection<a_order_tran_detail> a_order_tran_detail { get; set; }
    }
}
