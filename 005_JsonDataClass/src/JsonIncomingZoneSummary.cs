namespace JsonDataClass
{
    public class JsonIncomingZoneSummary
    {
        public string ZoneSummaries { get; set; }
    }
}
