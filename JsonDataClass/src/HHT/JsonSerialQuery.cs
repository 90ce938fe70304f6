/*
 * Snapshot of one item serial for lookup: its id, serial text and EPC, item and unit codes, zone
 * and warehouse codes, a set of status flags and receiving details.
 */
namespace JsonDataClass.HHT
{
    public class JsonSerialQuery
    {
        public ulong ItemSerialId { get; set; }
        public string Serial { get; set; }
        public string EPC { get; set; }
        public string ItemMasterCode { get; set; }
        public string ItemMasterDesc { get; set; }
        public string ItemUomCode { get; set; }
        public string ZoneCode { get; set; }
        public string WarehouseCode { get; set; }
        public string WarehouseDesc { get; set; }
        /// <summary>
        /// Each status flag is an independent bool, so several can be true together; nothing in
        /// this type limits a serial to one state or keeps the flags consistent.
        /// </summary>
        public bool IsActive { get; set; }
        public bool IsReceived { get; set; }
        public bool IsMissing { get; set; }
        public bool IsPicked { get; set; }
        public bool IsIssued { get; set; }
        public bool IsSold { get; set; }
        public bool IsTransferTransit { get; set; }
        public bool IsWriteOff { get; set; }
        public string ReceivingOrderNo { get; set; }
        public string ReceivingRemark { get; set; }
        public System.DateTime? ReceivingDate { get; set; }
    }
}
