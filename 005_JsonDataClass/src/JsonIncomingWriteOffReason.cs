namespace JsonDataClass
{
    public class JsonIncomingWriteOffReason
    {
        public string WriteOffReasons { get; set; }
    }
}
