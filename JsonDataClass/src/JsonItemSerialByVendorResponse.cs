/*
 * Reply mapping string keys to lists of item serials, with a message and success flag.
 */
using System.Collections.Generic;

namespace JsonDataClass
{
    public class JsonItemSerialByVendorResponse
    {
        public string Message { get; set; }
        public Dictionary<string, List<JsonItemSerial>> SerialNos { get; set; }
        public bool Success { get; set; }
    }
}
