/*
 * Pairs a Success flag and Message text with a_customer_ext records. The constructor creates
 * CustomerExts as an empty list, so it never starts null.
 */
using System;
using System.Collections.Generic;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Sync
{
    public class JsonIncomingCustomerExt
    {
        public JsonIncomingCustomerExt()
        {
            CustomerExts = new List<a_customer_ext>();
        }
        public Boolean Success { get; set; }
        public string Message { get; set; }
        public List<a_customer_ext> CustomerExts { get; set; }
    }
}
