/*
 * Stock master record: brand, color, group, size and unit ids as strings, two descriptions, and
 * nullable decimal dimensions and minimum level.
 */
namespace JsonDataClass.Ocean
{
    public class Sku
    {
        public string AcStockBrandID { get; set; }
        public string AcStockColorID { get; set; }
        public string AcStockGroupID { get; set; }
        public string AcStockID { get; set; }
        public string AcStockSizeID { get; set; }
        public string AcStockUOMID { get; set; }
        /// <summary>
        /// Nullable, so a missing minimum level stays null instead of reading as 0.
        /// </summary>
        public decimal? QuantityMinimumLevel { get; set; }
        public string StockDescription1 { get; set; }
        public string StockDescription2 { get; set; }
        public decimal? StockDimensionHeight { get; set; }
        public decimal? StockDimensionLength { get; set; }
        public decimal? StockDimensionWidth { get; set; }
        public string StockIsActive { get; set; }
    }
}
