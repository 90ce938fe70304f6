namespace JsonDataClass
{
    public class JsonIncomingBinSummary
    {
        public string BinSummaries { get; set; }
    }
}
