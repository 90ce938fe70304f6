namespace JsonDataClass.Standard
{
    public class JsonSqlDeliveryOrdersResponse
    {
        public string Message { get; set; }
        public string Orders { get; set; }
        public bool Success { get; set; }
    }
}
