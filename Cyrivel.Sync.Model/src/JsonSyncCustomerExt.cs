/*
 * Envelope pairing a success flag and message with a j_customer_ext list, which the constructor
 * starts empty, not null.
 */
using System.Collections.Generic;

namespace Cyrivel.Sync.Model
{
    public class JsonSyncCustomerExt
    {
        public JsonSyncCustomerExt()
        {
            CustomerExts = new List<j_customer_ext>();
        }

        public bool Success { get; set; }
        public string Message { get; set; }
        public List<j_customer_ext> CustomerExts { get; set; }
    }
}
