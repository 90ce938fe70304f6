/*
 * Wrapper whose only property nests a StockTakeSimple under the StockTake name.
 */
namespace JsonDataClass.Ocean
{
    public class JsonOceanPostCreateStockTakeSimple
    {
        public StockTakeSimple StockTake { get; set; }
    }
}
