/*
 * Reply that lists dispose reasons with a success flag and a message, and the list starts null.
 */
using System.Collections.Generic;

namespace JsonDataClass.HHT
{
    public class JsonDisposeReasonResponse
    {
        public List<JsonDisposeReason> DisposeReasonList { get; set; }
        public string Message { get; set; }
        public bool Success { get; set; }
    }
}
