/*
 * Reply listing item order lines with a message and success flag.
 */
using System.Collections.Generic;

namespace JsonDataClass
{
    public class JsonItemOrderDetailsResponse
    {
        public List<JsonItemOrderDetails> Details { get; set; }
        public string Message { get; set; }
        public bool Success { get; set; }
    }
}
