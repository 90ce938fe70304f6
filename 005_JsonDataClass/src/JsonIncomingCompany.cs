namespace JsonDataClass
{
    public class JsonIncomingCompany
    {
        public object Companies { get; set; }
    }
}
