/*
 * One APS item master entry, with codes, description, barcode, base and alternate units with a
 * multiplier, a tax code, shelf life in months and optional dimensions.
 */
namespace JsonDataClass.APS
{
    public class ApsItemMasterListDetailJson
    {
        public string Barcode { get; set; }
        public string BaseUOM { get; set; }
        /// <summary>
        /// Dimensions, weight and expiry are nullable and stay null when absent, whereas Multiplier
        /// reads 0 if never set.
        /// </summary>
        public decimal? Height { get; set; }
        public string ItemCode { get; set; }
        public string ItemDescription { get; set; }
        public int? ItemExpiryInMonths { get; set; }
        public string ItemMfgType { get; set; }
        public decimal? Length { get; set; }
        public decimal Multiplier { get; set; }
        public string TaxCode { get; set; }
        public string UOM { get; set; }
        public decimal? Weight { get; set; }
        public decimal? Width { get; set; }
    }
}
