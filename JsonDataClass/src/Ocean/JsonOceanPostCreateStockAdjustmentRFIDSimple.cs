/*
 * Wrapper nesting a StockAdjustmentRFIDPOSTSimple under the StockAdjustment name.
 */
namespace JsonDataClass.Ocean
{
    public class JsonOceanPostCreateStockAdjustmentRFIDSimple
    {
        public StockAdjustmentRFIDPOSTSimple StockAdjustment { get; set; }
    }
}
