namespace JsonDataClass
{
    public class JsonIncomingOrderExt
    {
        public string OrderExts { get; set; }
    }
}
