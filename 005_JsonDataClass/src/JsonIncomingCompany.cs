namespace JsonDataClass
{
    public class JsonIncomingCompany
    {
        public string Companies { get; set; }
    }
}
