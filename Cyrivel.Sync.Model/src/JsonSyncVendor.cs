/*
 * Envelope pairing a success flag and message with a j_vendor list that the constructor starts
 * empty.
 */
using System.Collections.Generic;

namespace Cyrivel.Sync.Model
{
    public class JsonSyncVendor
    {
        public JsonSyncVendor()
        {
            Vendors = new List<j_vendor>();
        }

        public bool Success { get; set; }
        public string Message { get; set; }
        public List<j_vendor> Vendors { get; set; }
    }
}
