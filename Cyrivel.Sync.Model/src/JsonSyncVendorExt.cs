/*
 * Envelope pairing a success flag and message with a j_vendor_ext list, which the constructor
 * starts empty, not null.
 */
using System.Collections.Generic;

namespace Cyrivel.Sync.Model
{
    public class JsonSyncVendorExt
    {
        public JsonSyncVendorExt()
        {
            VendorExts = new List<j_vendor_ext>();
        }

        public bool Success { get; set; }
        public string Message { get; set; }
        public List<j_vendor_ext> VendorExts { get; set; }
    }
}
