namespace JsonDataClass
{
    public class JsonIncomingOrderExt
    {
        public object OrderExts { get; set; }
    }
}
