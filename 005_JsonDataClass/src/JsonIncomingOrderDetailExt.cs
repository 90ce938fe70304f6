namespace JsonDataClass
{
    public class JsonIncomingOrderDetailExt
    {
        public object OrderDetailExts { get; set; }
    }
}
