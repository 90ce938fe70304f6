/*
 * Wraps the Vendors list, which is null until assigned.
 */
using System.Collections.Generic;

namespace JsonDataClass
{
    public class JsonVendorList
    {
        public List<JsonVendorListVendor> Vendors { get; set; }
    }
}
