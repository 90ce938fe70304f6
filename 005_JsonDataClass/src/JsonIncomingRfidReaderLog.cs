namespace JsonDataClass
{
    public class JsonIncomingRfidReaderLog
    {
        public object ReaderLogs { get; set; }
    }
}
