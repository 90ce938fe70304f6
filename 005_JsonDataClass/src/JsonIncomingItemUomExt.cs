namespace JsonDataClass
{
    public class JsonIncomingItemUomExt
    {
        public object UomExts { get; set; }
    }
}
