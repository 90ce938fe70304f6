/*
 * Wrapper whose only property nests a StockTransitSimple under the StockTransit name.
 */
namespace JsonDataClass.Obj
{
    public class JsonOceanPostCreateStockTransitSimple
    {
        public StockTransitSimple StockTransit { get; set; }
    }
}
