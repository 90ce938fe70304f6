namespace JsonDataClass
{
    public class JsonIncomingRfidReaderLog
    {
        public string ReaderLogs { get; set; }
    }
}
