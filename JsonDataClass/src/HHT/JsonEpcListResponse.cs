/*
 * Reply holding a list of EPC strings with a message and success flag.
 */
using System.Collections.Generic;

namespace JsonDataClass.HHT
{
    public class JsonEpcListResponse
    {
        public List<string> EpcList { get; set; }
        public string Message { get; set; }
        public bool Success { get; set; }
    }
}
