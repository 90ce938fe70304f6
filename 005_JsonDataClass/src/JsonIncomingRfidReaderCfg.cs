namespace JsonDataClass
{
    public class JsonIncomingRfidReaderCfg
    {
        public string ReaderCfgs { get; set; }
    }
}
