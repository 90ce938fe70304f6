namespace JsonDataClass
{
    public class JsonIncomingDiscrepancy
    {
        public string Discrepancies { get; set; }
    }
}
