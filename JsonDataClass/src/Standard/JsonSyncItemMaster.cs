/*
 * One item-to-barcode mapping row; IsRfid and IsFA are nullable, so an unknown value reads null,
 * while IsActive always holds true or false.
 */
namespace JsonDataClass.Standard
{
    public class JsonSyncItemMaster
    {
        public int SkuBarocdeMapId { get; set; }
        public int ItemMasterId { get; set; }
        public string Barcode { get; set; }
        public string Description { get; set; }
        public string ItemMasterCode { get; set; }
        public bool? IsRfid { get; set; }
        public bool IsActive { get; set; }
        public bool? IsFA { get; set; }
    }
}
