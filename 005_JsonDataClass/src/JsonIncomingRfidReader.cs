namespace JsonDataClass
{
    public class JsonIncomingRfidReader
    {
        public string Readers { get; set; }
    }
}
