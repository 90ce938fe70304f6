namespace JsonDataClass
{
    public class JsonIncomingBinSummaryLog
    {
        public object BinSummaryLogs { get; set; }
    }
}
