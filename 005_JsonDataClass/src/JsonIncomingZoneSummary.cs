namespace JsonDataClass
{
    public class JsonIncomingZoneSummary
    {
        public object ZoneSummaries { get; set; }
    }
}
