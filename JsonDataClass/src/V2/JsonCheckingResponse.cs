/*
 * Holds a success flag and a message with a list of serial records reported as invalid.
 */
using System.Collections.Generic;

namespace JsonDataClass.V2
{
    public class JsonCheckingResponse
    {
        public List<JsonInvalidSerials> InvalidEpcs { get; set; }
        public string Message { get; set; }
        public bool Success { get; set; }
    }
}
