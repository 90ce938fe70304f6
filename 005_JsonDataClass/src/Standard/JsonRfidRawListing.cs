using System.Collections.Generic;

namespace JsonDataClass.Standard
{
    public class JsonRfidRawListing
    {
        public string Message { get; set; }
        public List<string> RfidRawListing { get; set; }
        public bool Success { get; set; }
    }
}
