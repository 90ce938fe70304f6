namespace JsonDataClass
{
    public class JsonIncomingStockCountEntry
    {
        public object StockCountEntries { get; set; }
    }
}
