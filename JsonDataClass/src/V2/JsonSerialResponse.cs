/*
 * Holds a reply about serials: a success flag, a message, invalid serial numbers, orders, a single
 * serial string and a list of serial strings.
 */
using System.Collections.Generic;

namespace JsonDataClass.V2
{
    public class JsonSerialResponse
    {
        public List<JsonSerialInvalidSerialNoResponse> InvalidSerialNos { get; set; }
        public string Message { get; set; }
        public List<JsonOrder> Orders { get; set; }
        public string Serial { get; set; }
        /// <summary>
        /// SerialNos is the only list that starts empty; every other list here starts null.
        /// </summary>
        public List<JsonSerial> SerialNos { get; set; } = new List<JsonSerial>();
        public List<string> Serials { get; set; }
        public bool Success { get; set; }
    }
}
