namespace JsonDataClass
{
    public class JsonIncomingCustomerGroup
    {
        public object CustomerGrps { get; set; }
    }
}
