namespace JsonDataClass
{
    public class JsonIncomingWarehouseSummary
    {
        public object WarehouseSummaries { get; set; }
    }
}
