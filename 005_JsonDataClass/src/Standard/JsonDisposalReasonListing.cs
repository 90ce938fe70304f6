using System.Collections.Generic;

namespace JsonDataClass.Standard
{
    public class JsonDisposalReasonListing
    {
        public List<DisposalReasonViewFormat> DisposalReasonListing { get; set; }
        public string Message { get; set; }
        public bool Success { get; set; }
    }
}
