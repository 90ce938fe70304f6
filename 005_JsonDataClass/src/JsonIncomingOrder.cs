namespace JsonDataClass
{
    public class JsonIncomingOrder
    {
        public string Orders { get; set; }
    }
}
