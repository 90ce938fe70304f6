using System.Collections.Generic;

namespace JsonDataClass.Standard
{
    public class JsonDisposalListing
    {
        public string Message { get; set; }
        public List<DisposalViewFormat> Orders { get; set; }
        public bool Success { get; set; }
    }
}
