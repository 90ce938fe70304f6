using System.Collections.Generic;

namespace JsonDataClass.Standard
{
    public class JsonDisposalReasonListing
    {
        public List<string> DisposalReasonListing { get; set; }
        public string Message { get; set; }
        public bool Success { get; set; }
    }
}
