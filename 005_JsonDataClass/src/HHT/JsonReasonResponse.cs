using System.Collections.Generic;

namespace JsonDataClass.HHT
{
    public class JsonReasonResponse
    {
        public List<string> ReasonList { get; set; }
        public bool Success { get; set; }
    }
}
