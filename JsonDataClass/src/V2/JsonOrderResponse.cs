/*
 * Holds a success flag, a message and a list of JsonOrder records.
 */
using System.Collections.Generic;

namespace JsonDataClass.V2
{
    public class JsonOrderResponse
    {
        public string Message { get; set; }
        public List<JsonOrder> Orders { get; set; }
        public bool Success { get; set; }
    }
}
