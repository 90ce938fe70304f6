namespace JsonDataClass
{
    public class JsonIncomingAdjustment
    {
        public string Adjustments { get; set; }
    }
}
