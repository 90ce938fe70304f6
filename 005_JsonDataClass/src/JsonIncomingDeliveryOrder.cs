namespace JsonDataClass
{
    public class JsonIncomingDeliveryOrder
    {
        public object DeliveryOrders { get; set; }
    }
}
