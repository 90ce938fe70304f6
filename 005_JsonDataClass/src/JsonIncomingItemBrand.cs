namespace JsonDataClass
{
    public class JsonIncomingItemBrand
    {
        public string Brands { get; set; }
    }
}
