namespace JsonDataClass
{
    public class JsonIncomingCustomerExt
    {
        public object CustomerExts { get; set; }
    }
}
