namespace JsonDataClass
{
    public class JsonIncomingQcOrder
    {
        public object QcOrders { get; set; }
    }
}
