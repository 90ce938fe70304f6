namespace JsonDataClass
{
    public class JsonIncomingOrderDetailExt
    {
        public string OrderDetailExts { get; set; }
    }
}
