using System.Collections.Generic;

namespace JsonDataClass.HHT
{
    public class JsonBinResponse
    {
        public List<JsonDataClass.Standard.JsonBin> Bins { get; set; }
        public string Message { get; set; }
        public bool Success { get; set; }
    }
}
