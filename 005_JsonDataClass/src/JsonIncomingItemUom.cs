namespace JsonDataClass
{
    public class JsonIncomingItemUom
    {
        public object Uoms { get; set; }
    }
}
