namespace JsonDataClass
{
    public class JsonIncomingRfidSettings
    {
        public string RfidSettings { get; set; }
    }
}
