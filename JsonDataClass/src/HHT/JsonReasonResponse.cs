/*
 * Reply carrying the list of reason entries and a success flag.
 */
using System.Collections.Generic;

namespace JsonDataClass.HHT
{
    public class JsonReasonResponse
    {
        public List<JsonReason> ReasonList { get; set; }
        public bool Success { get; set; }
    }
}
