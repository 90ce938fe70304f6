namespace JsonDataClass
{
    public class JsonIncomingStockCountSummary
    {
        public object StockCountSummaries { get; set; }
    }
}
