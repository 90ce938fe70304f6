/*
 * Wraps a list of a_vendor_ext rows with a Success flag and a Message; the list is built empty so
 * it starts non-null.
 */
using System;
using System.Collections.Generic;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Sync
{
    public class JsonIncomingVendorExt
    {
        public JsonIncomingVendorExt()
        {
            VendorExts = new List<a_vendor_ext>();
        }
        public Boolean Success { get; set; }
        public string Message { get; set; }
        public List<a_vendor_ext> VendorExts { get; set; }
    }
}
