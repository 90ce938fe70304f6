namespace JsonDataClass
{
    public class JsonIncomingZoneSummaryLog
    {
        public object ZoneSummaryLogs { get; set; }
    }
}
