namespace JsonDataClass
{
    public class JsonIncomingRfidReader
    {
        public object Readers { get; set; }
    }
}
