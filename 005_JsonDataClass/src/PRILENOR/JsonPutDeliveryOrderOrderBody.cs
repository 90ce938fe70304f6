namespace JsonDataClass.PRILENOR
{
    public class JsonPutDeliveryOrderOrderBody
    {
        public string RefNo { get; set; }
    }
}
