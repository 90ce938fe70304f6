namespace JsonDataClass
{
    public class JsonIncomingDiscrepancyExt
    {
        public string DiscrepancyExts { get; set; }
    }
}
