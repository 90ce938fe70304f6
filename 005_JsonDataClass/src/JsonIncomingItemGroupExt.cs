namespace JsonDataClass
{
    public class JsonIncomingItemGroupExt
    {
        public object ItemGroupExts { get; set; }
    }
}
