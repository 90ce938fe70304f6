/*
 * One SKU lookup record: item master id, code and description, unit of measure id and code, and a
 * barcode.
 */
namespace JsonDataClass.HHT
{
    public class JsonSkuQuery
    {
        public ulong ItemMasterId { get; set; }
        public string ItemMasterCode { get; set; }
        public string ItemMasterDesc { get; set; }
        public ulong ItemUomId { get; set; }
        public string ItemUomCode { get; set; }
        public string Barcode { get; set; }
    }
}
