namespace JsonDataClass
{
    public class JsonIncomingCustomerExt
    {
        public string CustomerExts { get; set; }
    }
}
