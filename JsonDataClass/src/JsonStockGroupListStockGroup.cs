/*
 * Pairs a StockGroup string with a Description.
 */
namespace JsonDataClass
{
    public class JsonStockGroupListStockGroup
    {
        public string Description { get; set; }
        public string StockGroup { get; set; }
    }
}
