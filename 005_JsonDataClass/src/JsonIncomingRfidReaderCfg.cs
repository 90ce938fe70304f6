namespace JsonDataClass
{
    public class JsonIncomingRfidReaderCfg
    {
        public object ReaderCfgs { get; set; }
    }
}
