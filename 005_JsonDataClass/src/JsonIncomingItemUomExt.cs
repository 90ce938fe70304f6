namespace JsonDataClass
{
    public class JsonIncomingItemUomExt
    {
        public string UomExts { get; set; }
    }
}
