namespace JsonDataClass
{
    public class JsonIncomingAdjustmentSerialImage
    {
        public object AdjustmentSerialImages { get; set; }
    }
}
