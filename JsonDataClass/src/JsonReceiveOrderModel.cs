/*
 * Carries a receiving order: its id, document and receiving reference numbers, type, user, branch
 * location, group names and received serials. TransactionDate and TransactionId are strings, so
 * their format is whatever the sender writes.
 */
using System.Collections.Generic;

namespace JsonDataClass
{
    public class JsonReceiveOrderModel
    {
        public JsonLocation Branch { get; set; }
        public string DocNo { get; set; }
        public List<string> Groups { get; set; }
        public long Id { get; set; }
        public List<JsonReceiveItemSerial> ItemSerialList { get; set; }
        public string ReceivingRefNo { get; set; }
        public string TransactionDate { get; set; }
        public string TransactionId { get; set; }
        public string Type { get; set; }
        public string UserId { get; set; }
    }
}
