/*
 * Wrapper holding a list of customer entries under Customers.
 */
using System.Collections.Generic;

namespace JsonDataClass
{
    public class JsonCustomerList
    {
        public List<JsonCustomerListCustomer> Customers { get; set; }
    }
}
