namespace JsonDataClass
{
    public class JsonIncomingItemColor
    {
        public string Colors { get; set; }
    }
}
