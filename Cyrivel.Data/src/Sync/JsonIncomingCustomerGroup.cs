/*
 * Holds a Success flag, a Message string and a list of a_customer_group records under
 * CustomerGrps. The list is created empty at construction, not null.
 */
using System;
using System.Collections.Generic;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Sync
{
    public class JsonIncomingCustomerGroup
    {
        public JsonIncomingCustomerGroup()
        {
            CustomerGrps = new List<a_customer_group>();
        }
        public Boolean Success { get; set; }
        public string Message { get; set; }
        public List<a_customer_group> CustomerGrps { get; set; }
    }
}
