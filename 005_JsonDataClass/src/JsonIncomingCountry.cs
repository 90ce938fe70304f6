namespace JsonDataClass
{
    public class JsonIncomingCountry
    {
        public object Countries { get; set; }
    }
}
