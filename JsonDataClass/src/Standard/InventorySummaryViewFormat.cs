/*
 * A decimal Count for a combination of warehouse, zone, bin, item and UOM codes.
 */
namespace JsonDataClass.Standard
{
    public class InventorySummaryViewFormat
    {
        public string BinCode { get; set; }
        public decimal Count { get; set; }
        public string ItemMasterCode { get; set; }
        public string ItemUomCode { get; set; }
        public string WarehouseCode { get; set; }
        public string ZoneCode { get; set; }
    }
}
