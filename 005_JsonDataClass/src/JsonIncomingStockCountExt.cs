namespace JsonDataClass
{
    public class JsonIncomingStockCountExt
    {
        public object StockCountExts { get; set; }
    }
}
