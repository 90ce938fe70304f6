namespace JsonDataClass
{
    public class JsonIncomingRfidStation
    {
        public string RfidStations { get; set; }
    }
}
