namespace JsonDataClass
{
    public class JsonIncomingContainer
    {
        public object Containers { get; set; }
    }
}
