namespace JsonDataClass
{
    public class JsonIncomingQcOrder
    {
        public string QcOrders { get; set; }
    }
}
