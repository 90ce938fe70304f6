using System.Collections.Generic;

namespace JsonDataClass.Standard
{
    public class JsonCustomerGroupsListing
    {
        public List<CustomerGroupsViewFormat> CustomerGroupsListing { get; set; }
        public string Message { get; set; }
        public bool Success { get; set; }
    }
}
