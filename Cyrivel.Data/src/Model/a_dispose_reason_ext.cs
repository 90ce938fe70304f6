/*
 * Stores one custom-field value for a dispose reason, keyed by DisposeReasonId and
 * CustomFieldDetailId, in string, decimal, date-time or bool slots; IntValue holds decimals such
 * as 1.25 unrounded.
 */
using System;

namespace Cyrivel.Data.Model
{
    public class a_dispose_reason_ext
    {
        public int DisposeReasonExtId { get; set; }
        public int DisposeReasonId { get; set; }
        public int CustomFieldDetailId { get; set; }
        public string StringValue { get; set; }
        public Nullable<decimal> IntValue { get; set; }
        public Nullable<System.DateTime> DateTimeValue { get; set; }
        public Nullable<bool> BitValue { get; set; }
        public virtual a_custom_field_detail a_custom_field_detail { get; set; }
        public virtual a_dispose_reason a_dispose_reason { get; set; }
    }
}
