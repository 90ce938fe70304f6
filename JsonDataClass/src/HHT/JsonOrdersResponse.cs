/*
 * Reply listing orders with a message and success flag; Orders starts as an empty list rather than
 * null, so it can be added to straight after construction.
 */
using System.Collections.Generic;

namespace JsonDataClass.HHT
{
    public class JsonOrdersResponse
    {
        public string Message { get; set; }
        public List<JsonOrder> Orders { get; set; } = new List<JsonOrder>();
        public bool Success { get; set; }
    }
}
