namespace JsonDataClass
{
    public class JsonIncomingAdjustment
    {
        public object Adjustments { get; set; }
    }
}
