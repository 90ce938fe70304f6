namespace JsonDataClass.V2
{
    public class JsonCheckingResponse
    {
        public string InvalidEpcs { get; set; }
        public string Message { get; set; }
        public bool Success { get; set; }
    }
}
