/*
 * Pairs a Success flag and Message with a CustomerGroupsViewFormat list that starts empty rather
 * than null.
 */
using System.Collections.Generic;

namespace JsonDataClass.Standard
{
    public class JsonCustomerGroupsListing
    {
        public List<CustomerGroupsViewFormat> CustomerGroupsListing { get; set; } = new List<CustomerGroupsViewFormat>();
        public string Message { get; set; }
        public bool Success { get; set; }
    }
}
