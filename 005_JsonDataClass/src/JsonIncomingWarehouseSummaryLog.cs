namespace JsonDataClass
{
    public class JsonIncomingWarehouseSummaryLog
    {
        public string WarehouseSummaryLogs { get; set; }
    }
}
