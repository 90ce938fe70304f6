namespace JsonDataClass.HHT
{
    public class JsonSerialQueryResponse
    {
        public JsonSerialQueryDetailResponse Detail { get; set; }
        public bool Success { get; set; }
        public object TranDetail { get; set; }
    }
}
