namespace JsonDataClass.Standard
{
    public class JsonAuthResponse
    {
        public string Message { get; set; }
        public bool Success { get; set; }
    }
}
