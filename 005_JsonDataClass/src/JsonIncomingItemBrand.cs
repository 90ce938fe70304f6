namespace JsonDataClass
{
    public class JsonIncomingItemBrand
    {
        public object Brands { get; set; }
    }
}
