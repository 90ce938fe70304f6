using System.Collections.Generic;

namespace JsonDataClass.HHT
{
    public class JsonBinResponse
    {
        public List<JsonBin> Bins { get; set; } = new List<JsonBin>(); // callers add to it right after new
        public string Message { get; set; }
        public bool Success { get; set; }
    }
}
