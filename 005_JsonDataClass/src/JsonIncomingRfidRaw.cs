namespace JsonDataClass
{
    public class JsonIncomingRfidRaw
    {
        public object RfidRaws { get; set; }
    }
}
