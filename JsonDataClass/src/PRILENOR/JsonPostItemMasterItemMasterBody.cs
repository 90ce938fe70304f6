/*
 * Item master entry; IsBased and Multiplier are nullable, so absent values stay null rather than
 * reading as false or 0.
 */
namespace JsonDataClass.PRILENOR
{
    public class JsonPostItemMasterItemMasterBody
    {
        public string Code { get; set; }
        public string Description { get; set; }
        public bool? IsBased { get; set; }
        public string ItemBrand { get; set; }
        public string ItemGroup { get; set; }
        public string ItemUOM { get; set; }
        public decimal? Multiplier { get; set; }
    }
}
