namespace JsonDataClass
{
    public class JsonIncomingWarehouseSummaryLog
    {
        public object WarehouseSummaryLogs { get; set; }
    }
}
