/*
 * Stores one custom-field value for a receiving detail, with a separate nullable column each for
 * string, number, date-time and boolean. A row may leave any of them null. IntValue is decimal, so
 * it also holds fractions such as 2.5.
 */
namespace Cyrivel.Data.Model
{
    using System;
    
    public class a_receiving_detail_ext
    {
        public long ReceivingDetailExtId { get; set; }
        public long ReceivingDetailId { get; set; }
        public int CustomFieldDetailId { get; set; }
        public string StringValue { get; set; }
        public Nullable<decimal> IntValue { get; set; }
        public Nullable<System.DateTime> DateTimeValue { get; set; }
        public Nullable<bool> BitValue { get; set; }
    
        public virtual a_custom_field_detail a_custom_field_detail { get; set; }
        public virtual a_receiving_detail a_receiving_detail { get; set; }
    }
}
