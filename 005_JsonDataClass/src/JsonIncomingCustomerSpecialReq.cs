namespace JsonDataClass
{
    public class JsonIncomingCustomerSpecialReq
    {
        public object CustomerSpecialReqs { get; set; }
    }
}
