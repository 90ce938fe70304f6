namespace JsonDataClass
{
    public class JsonIncomingRfidStation
    {
        public object RfidStations { get; set; }
    }
}
