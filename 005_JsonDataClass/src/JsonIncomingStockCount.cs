namespace JsonDataClass
{
    public class JsonIncomingStockCount
    {
        public string StockCounts { get; set; }
    }
}
