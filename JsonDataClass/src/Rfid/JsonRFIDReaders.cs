/*
 * Response wrapper with Success, Message and a Readers list of RFIDReadersConfig that is null
 * unless assigned.
 */
using System.Collections.Generic;

namespace JsonDataClass.Rfid
{
    public class JsonRFIDReaders
    {
        public string Message { get; set; }
        public List<RFIDReadersConfig> Readers { get; set; }
        public bool Success { get; set; }
    }
}
