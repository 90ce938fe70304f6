using System.Collections.Generic;

namespace JsonDataClass.Standard
{
    /// <summary>
    /// Pairs a Success flag and Message with a VendorViewFormat list that starts empty rather than
    /// null.
    /// </summary>
    public class JsonVendorListing
    {
        public string Message { get; set; }
        public bool Success { get; set; }
        public List<VendorViewFormat> VendorListing { get; set; } = new List<VendorViewFormat>();
    }
}
