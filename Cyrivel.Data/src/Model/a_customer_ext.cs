/*
 * Holds one custom-field value for a customer, keyed by CustomerId and CustomFieldDetailId. It has
 * four typed slots, none of them required here, and IntValue is a nullable decimal that can store
 * fractions.
 */
using System;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Model
{
    public class a_customer_ext
    {
        public int CustomerExtId { get; set; }
        public int CustomerId { get; set; }
        public int CustomFieldDetailId { get; set; }
        public string StringValue { get; set; }
        public Nullable<decimal> IntValue { get; set; }
        public Nullable<System.DateTime> DateTimeValue { get; set; }
        public Nullable<bool> BitValue { get; set; }
    
        public virtual a_custom_field_detail a_custom_field_detail { get; set; }
        public virtual a_customer a_customer { get; set; }
    }
}
