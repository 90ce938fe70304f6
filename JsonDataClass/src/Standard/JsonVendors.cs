using System.Collections.Generic;

namespace JsonDataClass.Standard
{
    /// <summary>
    /// Wraps a list of VendorFormat entries; the list is null until assigned.
    /// </summary>
    public class JsonVendors
    {
        public List<VendorFormat> Vendors { get; set; }
    }
}
