/*
 * One custom-field value for a customer, keyed by CustomerId and CustomFieldDetailId, with the
 * same typed slots as the bin and company ext records; IntValue is a nullable decimal.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace Cyrivel.Sync.Model
{
    public class j_customer_ext
    {
        public int CustomerExtId { get; set; }
        public int CustomerId { get; set; }
        public int CustomFieldDetailId { get; set; }
        public string StringValue { get; set; }
        public Nullable<decimal> IntValue { get; set; }
        public Nullable<System.DateTime> DateTimeValue { get; set; }
        public Nullable<bool> BitValue { get; set; }
    }
}
