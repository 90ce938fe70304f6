/*
 * Stores one custom-field value for a disposal, keyed by DisposalId and CustomFieldDetailId, with
 * string, decimal, date-time and bool slots; IntValue is a nullable decimal, so 2.5 is kept
 * without rounding.
 */
using System;

namespace Cyrivel.Data.Model
{
    public class a_disposal_ext
    {
        public int DisposalExtId { get; set; }
        public int DisposalId { get; set; }
        public int CustomFieldDetailId { get; set; }
        public string StringValue { get; set; }
        public Nullable<decimal> IntValue { get; set; }
        public Nullable<System.DateTime> DateTimeValue { get; set; }
        public Nullable<bool> BitValue { get; set; }
        public virtual a_custom_field_detail a_custom_field_detail { get; set; }
        public virtual a_disposal a_disposal { get; set; }
    }
}
