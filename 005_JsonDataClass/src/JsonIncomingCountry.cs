namespace JsonDataClass
{
    public class JsonIncomingCountry
    {
        public string Countries { get; set; }
    }
}
