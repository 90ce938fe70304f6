namespace JsonDataClass
{
    public class JsonIncomingItemSize
    {
        public object ItemSizes { get; set; }
    }
}
