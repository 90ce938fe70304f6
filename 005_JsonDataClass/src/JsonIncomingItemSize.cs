namespace JsonDataClass
{
    public class JsonIncomingItemSize
    {
        public string ItemSizes { get; set; }
    }
}
