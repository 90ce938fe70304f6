namespace JsonDataClass
{
    public class JsonIncomingQcReason
    {
        public string QcReasons { get; set; }
    }
}
