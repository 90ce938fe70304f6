namespace JsonDataClass
{
    public class JsonIncomingQcReason
    {
        public object QcReasons { get; set; }
    }
}
