namespace JsonDataClass
{
    public class JsonIncomingZone
    {
        public object Zones { get; set; }
    }
}
