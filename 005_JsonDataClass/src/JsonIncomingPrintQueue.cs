namespace JsonDataClass
{
    public class JsonIncomingPrintQueue
    {
        public string PrintQueues { get; set; }
    }
}
