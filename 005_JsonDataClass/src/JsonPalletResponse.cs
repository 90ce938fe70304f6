using System.Collections.Generic;

namespace JsonDataClass
{
    public class JsonPalletResponse
    {
        public string Message { get; set; }
        public List<string> PalletItems { get; set; }
        public bool Success { get; set; }
    }
}
