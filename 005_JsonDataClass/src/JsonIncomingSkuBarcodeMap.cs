namespace JsonDataClass
{
    public class JsonIncomingSkuBarcodeMap
    {
        public string SkuBarcodeMap { get; set; }
    }
}
