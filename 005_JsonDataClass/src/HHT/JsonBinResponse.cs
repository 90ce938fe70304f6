using System.Collections.Generic;

namespace JsonDataClass.HHT
{
    public class JsonBinResponse
    {
        public List<JsonBin> Bins { get; set; }
        public string Message { get; set; }
        public bool Success { get; set; }
    }
}
