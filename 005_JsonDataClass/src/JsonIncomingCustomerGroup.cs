namespace JsonDataClass
{
    public class JsonIncomingCustomerGroup
    {
        public string CustomerGrps { get; set; }
    }
}
