/*
 * Holds Success, Message and a list of a_customer records. The constructor gives Customers an
 * empty list so it starts non-null.
 */
using System;
using System.Collections.Generic;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Sync
{
    public class JsonIncomingCustomer
    {
        public JsonIncomingCustomer()
        {
            Customers = new List<a_customer>();
        }
        public Boolean Success { get; set; }
        public string Message { get; set; }
        public List<a_customer> Customers { get; set; }
    }
}
