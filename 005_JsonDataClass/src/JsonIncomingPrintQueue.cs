namespace JsonDataClass
{
    public class JsonIncomingPrintQueue
    {
        public object PrintQueues { get; set; }
    }
}
