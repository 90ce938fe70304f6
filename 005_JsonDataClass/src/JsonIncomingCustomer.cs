namespace JsonDataClass
{
    public class JsonIncomingCustomer
    {
        public string Customers { get; set; }
    }
}
