namespace JsonDataClass
{
    public class JsonIncomingWriteOffReason
    {
        public object WriteOffReasons { get; set; }
    }
}
