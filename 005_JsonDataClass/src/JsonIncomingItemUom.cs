namespace JsonDataClass
{
    public class JsonIncomingItemUom
    {
        public string Uoms { get; set; }
    }
}
