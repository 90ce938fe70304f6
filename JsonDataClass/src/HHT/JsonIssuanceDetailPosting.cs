/*
 * One issuance detail entry, holding only its list of order serials.
 */
using System.Collections.Generic;

namespace JsonDataClass.HHT
{
    public class JsonIssuanceDetailPosting
    {
        public List<JsonOrderSerial> OrderSerialList { get; set; }
    }
}
