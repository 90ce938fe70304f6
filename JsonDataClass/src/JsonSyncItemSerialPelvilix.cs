/*
 * Carries one item serial record for syncing. It holds client and server temporary ids next to the
 * 64-bit ItemSerialId, the serial and three EPC strings, item, unit, warehouse and sub-warehouse
 * ids, document and company details, quantity and status. IsNew, IsUpdate and IsDeleted are
 * separate flags, so nothing stops more than one from being set. Dates and times are plain
 * strings, and the nullable ids stay null when unknown.
 */
namespace JsonDataClass
{
    public class JsonSyncItemSerialPelvilix
    {
        public long ClientTempId { get; set; }
        public string Code { get; set; }
        public string CompanyCode { get; set; }
        public string CompanyName { get; set; }
        public string Description { get; set; }
        public string DocDate { get; set; }
        public string DocNo { get; set; }
        public string EncodedEPC { get; set; }
        public string EPC { get; set; }
        public string EpcNo { get; set; }
        public bool IsDeleted { get; set; }
        public bool IsNew { get; set; }
        public bool IsUpdate { get; set; }
        public string ItemMasterCode { get; set; }
        public int? ItemMasterId { get; set; }
        public long ItemSerialId { get; set; }
        public decimal Qty { get; set; }
        public string Serial { get; set; }
        public int ServerTempId { get; set; }
        public string Status { get; set; }
        public string TransactionTime { get; set; }
        public string WarehouseCode { get; set; }
        public int? WarehouseId { get; set; }
        public bool IsIssued { get; set; }
        public int? ItemUomId { get; set; }
        public int? SubWarehouseId { get; set; }
    }
}
