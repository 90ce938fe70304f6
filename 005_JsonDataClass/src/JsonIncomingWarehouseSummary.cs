namespace JsonDataClass
{
    public class JsonIncomingWarehouseSummary
    {
        public string WarehouseSummaries { get; set; }
    }
}
