namespace JsonDataClass
{
    public class JsonIncomingRfidSettings
    {
        public object RfidSettings { get; set; }
    }
}
