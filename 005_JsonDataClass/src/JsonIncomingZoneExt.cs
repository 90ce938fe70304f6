namespace JsonDataClass
{
    public class JsonIncomingZoneExt
    {
        public object ZoneExts { get; set; }
    }
}
