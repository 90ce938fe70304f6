namespace JsonDataClass
{
    public class JsonIncomingAdjustmentSerialImage
    {
        public string AdjustmentSerialImages { get; set; }
    }
}
