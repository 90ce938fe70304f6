namespace JsonDataClass
{
    public class JsonIncomingStockCountSummary
    {
        public string StockCountSummaries { get; set; }
    }
}
