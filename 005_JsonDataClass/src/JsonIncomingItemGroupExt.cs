namespace JsonDataClass
{
    public class JsonIncomingItemGroupExt
    {
        public string ItemGroupExts { get; set; }
    }
}
