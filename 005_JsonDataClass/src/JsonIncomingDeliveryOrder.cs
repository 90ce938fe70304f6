namespace JsonDataClass
{
    public class JsonIncomingDeliveryOrder
    {
        public string DeliveryOrders { get; set; }
    }
}
