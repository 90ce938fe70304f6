/*
 * Envelope pairing a success flag and message with a j_customer list that the constructor starts
 * empty.
 */
using System.Collections.Generic;

namespace Cyrivel.Sync.Model
{
    public class JsonSyncCustomer
    {
        public JsonSyncCustomer()
        {
            Customers = new List<j_customer>();
        }

        public bool Success { get; set; }
        public string Message { get; set; }
        public List<j_customer> Customers { get; set; }
    }
}
