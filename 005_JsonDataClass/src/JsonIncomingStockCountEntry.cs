namespace JsonDataClass
{
    public class JsonIncomingStockCountEntry
    {
        public string StockCountEntries { get; set; }
    }
}
