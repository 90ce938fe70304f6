/*
 * Sold-status record for one item serial: its id, EPC, item, unit and warehouse codes, brand id
 * and sold flag.
 */
namespace JsonDataClass.HHT
{
    public class JsonSerialSoldInfo
    {
        public long ItemSerialId { get; set; }
        public string Epc { get; set; }
        public string ItemMasterCode { get; set; }
        public string ItemUomCode { get; set; }
        public string WarehouseCode { get; set; }
        public bool IsSold { get; set; }
        public int ItemBrandId { get; set; }
    }
}
