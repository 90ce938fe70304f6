namespace JsonDataClass
{
    public class JsonIncomingDiscrepancyExt
    {
        public object DiscrepancyExts { get; set; }
    }
}
