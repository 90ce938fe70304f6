namespace JsonDataClass
{
    public class JsonIncomingRfidRaw
    {
        public string RfidRaws { get; set; }
    }
}
