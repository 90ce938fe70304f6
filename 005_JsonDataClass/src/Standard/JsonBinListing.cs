using System.Collections.Generic;

namespace JsonDataClass.Standard
{
    public class JsonBinListing
    {
        public List<BinViewFormat> BinListing { get; set; }
        public string Message { get; set; }
        public bool Success { get; set; }
    }
}
