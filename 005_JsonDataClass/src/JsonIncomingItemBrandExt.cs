namespace JsonDataClass
{
    public class JsonIncomingItemBrandExt
    {
        public string BrandExts { get; set; }
    }
}
