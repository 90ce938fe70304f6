namespace JsonDataClass
{
    public class JsonIncomingAdjustmentType
    {
        public object AdjustmentTypes { get; set; }
    }
}
