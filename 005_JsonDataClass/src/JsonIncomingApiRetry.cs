namespace JsonDataClass
{
    public class JsonIncomingApiRetry
    {
        public string ApiRetries { get; set; }
    }
}
