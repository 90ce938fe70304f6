namespace JsonDataClass
{
    public class JsonIncomingZoneSummaryLog
    {
        public string ZoneSummaryLogs { get; set; }
    }
}
