using System.Collections.Generic;

namespace JsonDataClass.Standard
{
    public class JsonCustomerListing
    {
        public List<string> CustomerListing { get; set; }
        public string Message { get; set; }
        public bool Success { get; set; }
    }
}
