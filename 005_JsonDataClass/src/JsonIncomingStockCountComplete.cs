namespace JsonDataClass
{
    public class JsonIncomingStockCountComplete
    {
        public object StockCountCompletes { get; set; }
    }
}
