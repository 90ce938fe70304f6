/*
 * Wrapper whose only property nests a StockReceiveSimple under the StockReceive name.
 */
namespace JsonDataClass.Obj
{
    public class JsonOceanPostCreateStockReceiveSimple
    {
        public StockReceiveSimple StockReceive { get; set; }
    }
}
