namespace JsonDataClass
{
    public class JsonIncomingBinSummary
    {
        public object BinSummaries { get; set; }
    }
}
