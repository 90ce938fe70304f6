namespace JsonDataClass
{
    public class JsonIncomingStockCountParameterExt
    {
        public object StockCountParamExts { get; set; }
    }
}
