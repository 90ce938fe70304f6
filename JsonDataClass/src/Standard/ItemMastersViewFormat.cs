/*
 * Holds one item master record for display: brand, group and unit of measure appear as strings
 * rather than ids, and every date is a string, so nothing here parses dates.
 */
namespace JsonDataClass.Standard
{
    public class ItemMastersViewFormat
    {
        public string Code { get; set; }
        public string CreatedBy { get; set; }
        public string CreatedDate { get; set; }
        public string DeactivatedBy { get; set; }
        public string DeactivatedDate { get; set; }
        public string Description { get; set; }
        public bool IsActive { get; set; }
        public string ItemBrand { get; set; }
        public string ItemGroup { get; set; }
        public string ItemUOM { get; set; }
        public string UpdatedBy { get; set; }
        public string UpdatedDate { get; set; }
    }
}
