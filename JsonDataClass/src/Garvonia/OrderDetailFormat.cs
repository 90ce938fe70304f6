/*
 * One charge line with its charge type, name, item description, SKU title and decimal SKU price.
 */
namespace JsonDataClass.Garvonia
{
    public class OrderDetailFormat
    {
        public string chargeType { get; set; }
        public string item_desc { get; set; }
        public string name { get; set; }
        public decimal sku_price { get; set; }
        public string sku_title { get; set; }
    }
}
