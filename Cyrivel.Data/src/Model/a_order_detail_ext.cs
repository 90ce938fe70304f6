/*
 * Holds one custom-field value for an order line, keyed by the long OrderDetailId and
 * CustomFieldDetailId, in nullable string, decimal, date and bool slots. IntValue is a decimal, so
 * a value like 1.5 fits.
 */
namespace Cyrivel.Data.Model
{
    using System;
    
    public class a_order_detail_ext
    {
        public long OrderDetailExtId { get; set; }
        public long OrderDetailId { get; set; }
        public int CustomFieldDetailId { get; set; }
        public string StringValue { get; set; }
        public Nullable<decimal> IntValue { get; set; }
        public Nullable<System.DateTime> DateTimeValue { get; set; }
        public Nullable<bool> BitValue { get; set; }
    
        public virtual a_custom_field_detail a_custom_field_detail { get; set; }
        public virtual a_order_detail a_order_detail { get; set; }
    }
}
