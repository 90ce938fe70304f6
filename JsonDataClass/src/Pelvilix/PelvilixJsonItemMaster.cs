/*
 * Item master record: codes with matching description text for color, size, brand, category and
 * three grouping levels, plus UPC, long description and two weights.
 */
namespace JsonDataClass.Pelvilix
{
    public class PelvilixJsonItemMaster
    {
        public string ColorCode { get; set; }
        public string ColorDesc { get; set; }
        /// <summary>
        /// Nullable, so an absent gross weight stays null instead of becoming 0; NettWeight works
        /// the same way.
        /// </summary>
        public decimal? GrossWeight { get; set; }
        public string ItemBrandCode { get; set; }
        public string ItemBrandDesc { get; set; }
        public string ItemCategory { get; set; }
        public string ItemCategoryDesc { get; set; }
        public string ItemCode { get; set; }
        public string ItemDescription { get; set; }
        /// <summary>
        /// Nullable bool: null means the flag was not set, which is distinct from false.
        /// </summary>
        public bool? ItemFlagVSFA { get; set; }
        public string ItemSubGroup { get; set; }
        public string ItemSubGroupDesc { get; set; }
        public string ItemSubSubGroup { get; set; }
        public string ItemSubSubGroupDesc { get; set; }
        public string LongDesc { get; set; }
        public decimal? NettWeight { get; set; }
        public string SizeCode { get; set; }
        public string SizeDesc { get; set; }
        public string UPC { get; set; }
    }
}
