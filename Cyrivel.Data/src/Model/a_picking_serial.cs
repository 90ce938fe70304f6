/*
 * One serial scanned against a picking line (PickingDetailId) for an item serial (ItemSerialId),
 * with prices, quantities, container and bin data. Flags track picked, packed, closed, DO issued,
 * issued, cancelled, synced and posted. Beside the ids, the row stores SerialNo, brand, model, bin
 * code, zone and warehouse values itself, plus item-serial state flags such as IsOld, IsMissing,
 * IsSold and IsClaimed. It links to packing both through PackingId and through the
 * a_packing_serial collection, and also to delivery-order serials, item transaction details and
 * wave picking serials.
 */
namespace Cyrivel.Data.Model
{
    using System;
    using System.Collections.Generic;
    
    public partial class a_picking_serial
    {
        public a_picking_serial()
        {
            // The four collections start as empty HashSets, so packing and delivery rows can be
            // attached to a new serial at once without null checks.
            this.a_delivery_order_serial = new HashSet<a_delivery_order_serial>();
            this.a_item_tran_detail = new HashSet<a_item_tran_detail>();
            this.a_packing_serial = new HashSet<a_packing_serial>();
            this.a_wave_picking_serial = new HashSet<a_wave_picking_serial>();
        }
    
        public long PickingSerialId { get; set; }
        public long PickingDetailId { get; set; }
        public long ItemSerialId { get; set; }
        /// <summary>
        /// Three separate non-nullable price columns, each 0 until set.
        /// </summary>
        public decimal UnitPrice { get; set; }
        public decimal UnitPrice2 { get; set; }
        public decimal UnitPrice3 { get; set; }
        public Nullable<int> Package { get; set; }
        /// <summary>
        /// Qty, DocQty, CountedQty and ReceivedQty are independent decimals that start at 0; this
        /// class does not derive one from another.
        /// </summary>
        public decimal Qty { get; set; }
        public string Container { get; set; }
        public string ReceivingContainer { get; set; }
        public bool IsSpare { get; set; }
        public bool IsActive { get; set; }
        public bool IsPicked { get; set; }
        public bool IsPacked { get; set; }
        public bool IsClosed { get; set; }
        public bool IsIssuedDO { get; set; }
        public bool IsIssued { get; set; }
        /// <summary>
        /// IsReceivedInvalid and IsPickedInvalid are plain flags beside the lifecycle flags;
        /// nothing in this class sets them.
        /// </summary>
        public bool IsReceivedInvalid { get; set; }
        public bool IsPickedInvalid { get; set; }
        /// <summary>
        /// Null leaves the row without a packing id, and IsPacked is a separate flag that nothing
        /// here keeps in step with it.
        /// </summary>
        public Nullable<long> PackingId { get; set; }
        public int CreatedBy { get; set; }
        public System.DateTime CreatedDate { get; set; }
        public Nullable<int> PickedBy { get; set; }
        public Nullable<System.DateTime> PickedDate { get; set; }
        public Nullable<int> PackedBy { get; set; }
        public Nullable<System.DateTime> PackedDate { get; set; }
        public Nullable<int> IssuedDOBy { get; set; }
        public Nullable<System.DateTime> IssuedDODate { get; set; }
        public Nullable<int> IssuedBy { get; set; }
        public Nullable<System.DateTime> IssuedDate { get; set; }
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
        /// <summary>
        /// BinId and BinCode sit side by side, as do BrandId and BrandName and ModelId and
        /// ModelName; nothing in this class keeps a name in step with its id.
        /// </summary>
        public Nullable<int> BinId { get; set; }
        public string BinCode { get; set; }
        public bool IsCancelled { get; set; }
        public bool IsIssuedDOCancelled { get; set; }
        public bool IsSelected { get; set; }
        public Nullable<int> UpdatedBy { get; set; }
        public Nullable<System.DateTime> UpdatedDate { get; set; }
        /// <summary>
        /// SerialNo and SerialEncode are strings kept on this row in addition to ItemSerialId, so
        /// changing a_item_serial does not change them through this class.
        /// </summary>
        public string SerialNo { get; set; }
        public string SerialEncode { get; set; }
        public Nullable<int> ItemMasterId { get; set; }
        public decimal DocQty { get; set; }
        public decimal CountedQty { get; set; }
        public decimal ReceivedQty { get; set; }
        public Nullable<int> ItemUomId { get; set; }
        public Nullable<int> BrandId { get; set; }
        public string BrandName { get; set; }
        public Nullable<long> ModelId { get; set; }
        public string ModelName { get; set; }
        public Nullable<int> ZoneId { get; set; }
        public Nullable<int> WarehouseId { get; set; }
        /// <summary>
        /// These item-serial state flags start as false and are independent of the picking flags
        /// above.
        /// </summary>
        public bool IsOld { get; set; }
        public bool IsMissing { get; set; }
        public bool IsTransferTransit { get; set; }
        public bool IsReceived { get; set; }
        public bool IsSold { get; set; }
        public bool IsClaimed { get; set; }
    
        public virtual ICollection<a_delivery_order_serial> a_delivery_order_serial { get; set; }
        public virtual a_item_serial a_item_serial { get; set; }
        public virtual ICollection<a_item_tran_detail> a_item_tran_detail { get; set; }
        public virtual a_packing a_packing { get; set; }
        public virtual ICollection<a_packing_serial> a_packing_serial { get; set; }
        public virtual a_picking_detail a_picking_detail { get; set; }
        public virtual a_user a_user { get; set; }
        public virtual a_user a_user1 { get; set; }
        public virtual a_user a_user2 { get; set; }
        public virtual a_user a_user3 { get; set; }
        public virtual a_user a_user4 { get; set; }
        public virtual a_user a_user5 { get; set; }
        public virtual a_user a_user6 { get; set; }
        public virtual a_user a_user7 { get; set; }
        /// <summary>
        /// The numbered a_user properties differ only by suffix; this class does not say which user
        /// id field each one follows.
        /// </summary>
        public virtual ICollection<a_wave_picking_serial> a_wave_picking_serial { get; set; }
    }
}
