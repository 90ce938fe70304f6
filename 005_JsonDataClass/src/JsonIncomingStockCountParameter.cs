namespace JsonDataClass
{
    public class JsonIncomingStockCountParameter
    {
        public object StockCountParams { get; set; }
    }
}
