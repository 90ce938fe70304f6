namespace JsonDataClass
{
    public class JsonIncomingContainer
    {
        public string Containers { get; set; }
    }
}
