namespace JsonDataClass
{
    public class JsonIncomingQcSerialResult
    {
        public string QcSerialResults { get; set; }
    }
}
