namespace JsonDataClass
{
    public class JsonIncomingOrder
    {
        public object Orders { get; set; }
    }
}
