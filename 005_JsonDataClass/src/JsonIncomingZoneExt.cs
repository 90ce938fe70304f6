namespace JsonDataClass
{
    public class JsonIncomingZoneExt
    {
        public string ZoneExts { get; set; }
    }
}
