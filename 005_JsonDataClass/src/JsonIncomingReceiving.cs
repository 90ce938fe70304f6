namespace JsonDataClass
{
    public class JsonIncomingReceiving
    {
        public string Receivings { get; set; }
    }
}
