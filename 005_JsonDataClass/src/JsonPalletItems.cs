using System.Collections.Generic;

namespace JsonDataClass
{
    public class JsonPalletItems
    {
        public List<string> AttachedItems { get; set; }
        public string PalletSerial { get; set; }
    }
}
