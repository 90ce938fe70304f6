/*
 * Wrapper whose only property nests a StockTransferSimple under the StockTransfer name.
 */
namespace JsonDataClass.Obj
{
    public class JsonOceanPostCreateStockTransferSimple
    {
        public StockTransferSimple StockTransfer { get; set; }
    }
}
