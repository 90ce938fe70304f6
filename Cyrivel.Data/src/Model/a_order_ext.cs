/*
 * Holds one custom-field value for an order header, keyed by the long OrderId, with the same four
 * nullable slots as the line-level version. Nothing here requires exactly one slot to be filled.
 */
namespace Cyrivel.Data.Model
{
    using System;
    
    public class a_order_ext
    {
        public long OrderExtId { get; set; }
        public long OrderId { get; set; }
        public int CustomFieldDetailId { get; set; }
        public string StringValue { get; set; }
        public Nullable<decimal> IntValue { get; set; }
        public Nullable<System.DateTime> DateTimeValue { get; set; }
        public Nullable<bool> BitValue { get; set; }
    
        public virtual a_custom_field_detail a_custom_field_detail { get; set; }
        public virtual a_order a_order { get; set; }
    }
}
