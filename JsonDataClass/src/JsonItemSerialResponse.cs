/*
 * Reports a serial lookup's outcome: Success, Message and TotalScanned, one serial, lists of
 * matched, existing and invalid serials, and full serial records.
 */
using System.Collections.Generic;

namespace JsonDataClass
{
    public class JsonItemSerialResponse
    {
        public List<JsonItemSerial> ExistSerials { get; set; }
        public List<JsonItemSerial> InvalidSerialNos { get; set; }
        public string Message { get; set; }
        public JsonItemSerial SerialNo { get; set; }
        public List<JsonItemSerial> SerialNos { get; set; }
        public List<JsonItemSerialModel> Serials { get; set; }
        public bool Success { get; set; }
        public int TotalScanned { get; set; }
    }
}
