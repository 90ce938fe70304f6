namespace JsonDataClass
{
    public class JsonIncomingCustomer
    {
        public object Customers { get; set; }
    }
}
