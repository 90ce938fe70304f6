namespace JsonDataClass
{
    public class JsonIncomingArea
    {
        public object Areas { get; set; }
    }
}
