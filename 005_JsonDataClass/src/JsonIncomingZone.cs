namespace JsonDataClass
{
    public class JsonIncomingZone
    {
        public string Zones { get; set; }
    }
}
