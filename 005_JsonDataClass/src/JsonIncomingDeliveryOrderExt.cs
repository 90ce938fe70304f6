namespace JsonDataClass
{
    public class JsonIncomingDeliveryOrderExt
    {
        public object DeliveryOrderExts { get; set; }
    }
}
