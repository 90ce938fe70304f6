namespace JsonDataClass
{
    public class JsonIncomingReceiving
    {
        public object Receivings { get; set; }
    }
}
