namespace JsonDataClass
{
    public class JsonIncomingItemBrandExt
    {
        public object BrandExts { get; set; }
    }
}
