namespace JsonDataClass
{
    public class JsonIncomingApiRetry
    {
        public object ApiRetries { get; set; }
    }
}
