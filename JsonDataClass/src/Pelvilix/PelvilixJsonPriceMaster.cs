/*
 * Price row for an ItemCode: Currency, PriceType, EffectiveDate as a string, and Price as an
 * integer.
 */
namespace JsonDataClass.Pelvilix
{
    public class PelvilixJsonPriceMaster
    {
        public string Currency { get; set; }
        public string EffectiveDate { get; set; }
        public string ItemCode { get; set; }
        public int Price { get; set; }
        public string PriceType { get; set; }
    }
}
