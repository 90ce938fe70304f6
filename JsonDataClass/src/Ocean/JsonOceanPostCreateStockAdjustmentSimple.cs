/*
 * Wrapper nesting a StockAdjustmentSimple under the StockAdjustment name, as the RFID variant
 * does.
 */
namespace JsonDataClass.Ocean
{
    public class JsonOceanPostCreateStockAdjustmentSimple
    {
        public StockAdjustmentSimple StockAdjustment { get; set; }
    }
}
