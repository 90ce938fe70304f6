/*
 * Serial reply that can hold one order serial, a list of them, stock-take serials or plain serial
 * numbers, with active and success flags, a message and an untyped container object.
 */
using System.Collections.Generic;

namespace JsonDataClass.HHT
{
    public class JsonSerialResponse
    {
        public bool Active { get; set; }
        public object Container { get; set; }
        public string Message { get; set; }
        public JsonOrderSerial Serial { get; set; }
        public List<string> SerialNos { get; set; }
        public List<JsonOrderSerial> Serials { get; set; }
        public List<JsonStockTakeSerial> STSerials { get; set; }
        public bool Success { get; set; }
    }
}
