/*
 * Holds a Success flag, a Message and a list of a_vendor rows; the constructor creates that list
 * empty rather than null.
 */
using System;
using System.Collections.Generic;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Sync
{
    public class JsonIncomingVendor
    {
        public JsonIncomingVendor()
        {
            Vendors = new List<a_vendor>();
        }
        public Boolean Success { get; set; }
        public string Message { get; set; }
        public List<a_vendor> Vendors { get; set; }
    }
}
