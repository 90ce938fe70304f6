namespace JsonDataClass
{
    public class JsonIncomingStockCountParameterExt
    {
        public string StockCountParamExts { get; set; }
    }
}
