namespace JsonDataClass
{
    public class JsonIncomingBinSummaryLog
    {
        public string BinSummaryLogs { get; set; }
    }
}
