/*
 * Wraps a list of CustomerGroupFormat entries, null until assigned.
 */
using System.Collections.Generic;

namespace JsonDataClass.Standard
{
    public class JsonCustomerGroup
    {
        public List<CustomerGroupFormat> CustomerGroups { get; set; }
    }
}
