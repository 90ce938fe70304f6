namespace JsonDataClass
{
    public class JsonIncomingAdjustmentType
    {
        public string AdjustmentTypes { get; set; }
    }
}
