namespace JsonDataClass
{
    public class JsonIncomingCustomerSpecialReq
    {
        public string CustomerSpecialReqs { get; set; }
    }
}
