/*
 * Serial lookup reply: the serial's detail record, its list of transaction entries and a success
 * flag.
 */
using System.Collections.Generic;

namespace JsonDataClass.HHT
{
    public class JsonSerialQueryResponse
    {
        public JsonSerialQuery Detail { get; set; }
        public bool Success { get; set; }
        public List<JsonSerialTran> TranDetail { get; set; }
    }
}
