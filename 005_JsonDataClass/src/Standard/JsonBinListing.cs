using System.Collections.Generic;

namespace JsonDataClass.Standard
{
    public class JsonBinListing
    {
        public List<string> BinListing { get; set; }
        public string Message { get; set; }
        public bool Success { get; set; }
    }
}
