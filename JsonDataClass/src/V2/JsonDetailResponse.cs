/*
 * Holds a success flag, a message and a list of JsonDetail records.
 */
using System.Collections.Generic;

namespace JsonDataClass.V2
{
    public class JsonDetailResponse
    {
        public List<JsonDetail> Details { get; set; }
        public string Message { get; set; }
        public bool Success { get; set; }
    }
}
