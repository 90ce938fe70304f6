namespace JsonDataClass
{
    public class JsonIncomingStockCountExt
    {
        public string StockCountExts { get; set; }
    }
}
