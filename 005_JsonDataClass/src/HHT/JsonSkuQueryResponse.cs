namespace JsonDataClass.HHT
{
    public class JsonSkuQueryResponse
    {
        public JsonSkuQueryDetailResponse Detail { get; set; }
        public string Message { get; set; }
        public bool Success { get; set; }
    }
}
