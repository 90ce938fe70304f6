/*
 * Envelope pairing a success flag and message with a j_customer_special_request list, which the
 * constructor starts empty rather than null.
 */
using System.Collections.Generic;

namespace Cyrivel.Sync.Model
{
    public class JsonSyncCustomerSpecialReq
    {
        public JsonSyncCustomerSpecialReq()
        {
            CustomerSpecialReqs = new List<j_customer_special_request>();
        }

        public bool Success { get; set; }
        public string Message { get; set; }
        public List<j_customer_special_request> CustomerSpecialReqs { get; set; }
    }
}
