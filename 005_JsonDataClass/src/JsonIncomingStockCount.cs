namespace JsonDataClass
{
    public class JsonIncomingStockCount
    {
        public object StockCounts { get; set; }
    }
}
