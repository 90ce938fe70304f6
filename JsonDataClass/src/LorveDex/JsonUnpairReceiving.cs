/*
 * Returns Success, a Message, a 64-bit receiving id and the item serials listed for cancelling.
 */
using System.Collections.Generic;

namespace JsonDataClass.LorveDex
{
    public class JsonUnpairReceiving
    {
        public List<JsonUnpairReceivingCancelItem> CancelItems { get; set; }
        public string Message { get; set; }
        public long ReceivingId { get; set; }
        public bool Success { get; set; }
    }
}
