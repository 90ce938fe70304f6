using System.Collections.Generic;

namespace JsonDataClass.Standard
{
    public class JsonInventorySerialListing
    {
        public string Message { get; set; }
        public List<string> Serials { get; set; }
        public bool Success { get; set; }
    }
}
