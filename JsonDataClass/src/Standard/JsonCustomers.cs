/*
 * Wraps a list of CustomerFormat entries; the list is null until assigned.
 */
using System.Collections.Generic;

namespace JsonDataClass.Standard
{
    public class JsonCustomers
    {
        public List<CustomerFormat> Customers { get; set; }
    }
}
