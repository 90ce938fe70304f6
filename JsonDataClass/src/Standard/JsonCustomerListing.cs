/*
 * Pairs a Success flag and Message with a CustomerViewFormat list that starts empty rather than
 * null.
 */
using System.Collections.Generic;

namespace JsonDataClass.Standard
{
    public class JsonCustomerListing
    {
        public List<CustomerViewFormat> CustomerListing { get; set; } = new List<CustomerViewFormat>();
        public string Message { get; set; }
        public bool Success { get; set; }
    }
}
