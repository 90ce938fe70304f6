/*
 * Carries a Success flag, a Message string and a list of a_customer_special_request records under
 * CustomerSpecialReqs. The constructor starts that list empty, so it is not null initially.
 */
using System;
using System.Collections.Generic;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Sync
{
    public class JsonIncomingCustomerSpecialReq
    {
        public JsonIncomingCustomerSpecialReq()
        {
            CustomerSpecialReqs = new List<a_customer_special_request>();
        }
        public Boolean Success { get; set; }
        public string Message { get; set; }
        public List<a_customer_special_request> CustomerSpecialReqs { get; set; }
    }
}
