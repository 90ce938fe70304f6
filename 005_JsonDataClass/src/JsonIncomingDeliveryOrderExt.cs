namespace JsonDataClass
{
    public class JsonIncomingDeliveryOrderExt
    {
        public string DeliveryOrderExts { get; set; }
    }
}
