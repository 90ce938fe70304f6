/*
 * Reply returning a list of serial sold-status records with a message and success flag.
 */
using System.Collections.Generic;

namespace JsonDataClass.HHT
{
    public class JsonSerialSoldInfoResponse
    {
        public string Message { get; set; }
        public List<JsonSerialSoldInfo> Serials { get; set; }
        public bool Success { get; set; }
    }
}
