namespace JsonDataClass
{
    public class JsonIncomingStockCountComplete
    {
        public string StockCountCompletes { get; set; }
    }
}
