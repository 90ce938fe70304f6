/*
 * Reply returning item detail records with a message and success flag.
 */
using System.Collections.Generic;

namespace JsonDataClass.HHT
{
    public class JsonItemDetailsResponse
    {
        public List<JsonItemDetail> Details { get; set; }
        public string Message { get; set; }
        public bool Success { get; set; }
    }
}
