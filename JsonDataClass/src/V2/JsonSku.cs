/*
 * Describes an item by code, id and description. IsRfid is nullable so it can be left unset, while
 * IsFA is a plain bool.
 */
namespace JsonDataClass.V2
{
    public class JsonSku
    {
        public string Description { get; set; }
        public bool IsFA { get; set; }
        public bool? IsRfid { get; set; }
        public string ItemMasterCode { get; set; }
        public int ItemMasterId { get; set; }
    }
}
