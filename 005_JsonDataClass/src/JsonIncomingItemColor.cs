namespace JsonDataClass
{
    public class JsonIncomingItemColor
    {
        public object Colors { get; set; }
    }
}
