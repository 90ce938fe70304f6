namespace JsonDataClass
{
    public class JsonIncomingStockCountParameter
    {
        public string StockCountParams { get; set; }
    }
}
