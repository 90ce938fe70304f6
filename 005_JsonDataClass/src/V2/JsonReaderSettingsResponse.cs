namespace JsonDataClass.V2
{
    public class JsonReaderSettingsResponse
    {
        public string Message { get; set; }
        public string ReaderSettings { get; set; }
        public bool Success { get; set; }
    }
}
