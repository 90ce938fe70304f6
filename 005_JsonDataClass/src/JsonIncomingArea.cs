namespace JsonDataClass
{
    public class JsonIncomingArea
    {
        public string Areas { get; set; }
    }
}
