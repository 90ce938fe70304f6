/*
 * Records one scan entry: its raw ScanData, a string TranId and a TranType, and an IsNotified
 * flag. It also has nullable links to warehouse, item, serial, receiving, picking and delivery
 * order, plus creator and creation date.
 */
using System;

namespace Cyrivel.Sync.Model
{
    public class j_invalid_scan
    {
        public long InvalidScanId { get; set; }
        public string TranId { get; set; }
        public string TranType { get; set; }
        public string ScanData { get; set; }
        public int? WarehouseId { get; set; }
        public string Serial { get; set; }
        public string ItemMasterCode { get; set; }
        public int? ItemMasterId { get; set; }
        public long? ItemSerialId { get; set; }
        public long? ReceivingId { get; set; }
        public long? PickingId { get; set; }
        public long? DeliveryOrderId { get; set; }
        public bool IsNotified { get; set; }
        public int CreatedBy { get; set; }
        public DateTime CreatedDate { get; set; }
        public j_invalid_scan()
        { }
    }
}
