using System.Collections.Generic;

namespace JsonDataClass.HHT
{
    public class JsonDisposeReasonResponse
    {
        public List<string> DisposeReasonList { get; set; }
        public string Message { get; set; }
        public bool Success { get; set; }
    }
}
