/*
 * Envelope pairing a success flag and message with a j_customer_group list that the constructor
 * starts empty, not null.
 */
using System.Collections.Generic;

namespace Cyrivel.Sync.Model
{
    public class JsonSyncCustomerGroup
    {
        public JsonSyncCustomerGroup()
        {
            CustomerGrps = new List<j_customer_group>();
        }

        public bool Success { get; set; }
        public string Message { get; set; }
        public List<j_customer_group> CustomerGrps { get; set; }
    }
}
