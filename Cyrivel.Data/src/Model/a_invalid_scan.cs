/*
 * Logs one scan that was judged invalid. It keeps the raw ScanData, the transaction id and type as
 * strings, and whatever the scan resolved to: a warehouse, serial text, an item master code or id,
 * an item serial, or a receiving, picking or delivery order id. Every lookup id is nullable, so a
 * scan that matched nothing keeps only its text fields.
 */
using System;

namespace Cyrivel.Data.Model
{
    public class a_invalid_scan
    {
        public long InvalidScanId { get; set; }
        public string TranId { get; set; }
        public string TranType { get; set; }
        public string ScanData { get; set; }
        public Nullable<int> WarehouseId { get; set; }
        /// <summary>
        /// Serial and ItemMasterCode hold the text as read even when ItemSerialId or ItemMasterId
        /// stays null.
        /// </summary>
        public string Serial { get; set; }
        public string ItemMasterCode { get; set; }
        public Nullable<int> ItemMasterId { get; set; }
        public Nullable<long> ItemSerialId { get; set; }
        public Nullable<long> ReceivingId { get; set; }
        public Nullable<long> PickingId { get; set; }
        public Nullable<long> DeliveryOrderId { get; set; }
        public bool IsNotified { get; set; }
        public int CreatedBy { get; set; }
        public System.DateTime CreatedDate { get; set; }
        public virtual a_delivery_order a_delivery_order { get; set; }
        public virtual a_item_master a_item_master { get; set; }
        public virtual a_item_serial a_item_serial { get; set; }
        public virtual a_picking a_picking { get; set; }
        public virtual a_receiving a_receiving { get; set; }
        public virtual a_user a_user { get; set; }
        public virtual a_warehouse a_warehouse { get; set; }
    }
}
