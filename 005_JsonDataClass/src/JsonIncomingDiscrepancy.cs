namespace JsonDataClass
{
    public class JsonIncomingDiscrepancy
    {
        public object Discrepancies { get; set; }
    }
}
