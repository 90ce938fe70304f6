namespace JsonDataClass.Standard
{
    public class JsonReceivingListing
    {
        public string Details { get; set; }
        public string Message { get; set; }
        public string Orders { get; set; }
        public bool Success { get; set; }
    }
}
