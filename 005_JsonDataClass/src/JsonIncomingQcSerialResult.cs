namespace JsonDataClass
{
    public class JsonIncomingQcSerialResult
    {
        public object QcSerialResults { get; set; }
    }
}
