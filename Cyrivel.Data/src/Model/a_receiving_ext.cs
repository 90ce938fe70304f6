/*
 * Has the same custom-field layout as a_receiving_detail_ext but is keyed to a whole receiving
 * record through ReceivingId. Each typed value column is nullable, and IntValue, being decimal,
 * keeps fractional values.
 */
namespace Cyrivel.Data.Model
{
    using System;
    
    public class a_receiving_ext
    {
        public long ReceivingExtId { get; set; }
        public long ReceivingId { get; set; }
        public int CustomFieldDetailId { get; set; }
        public string StringValue { get; set; }
        public Nullable<decimal> IntValue { get; set; }
        public Nullable<System.DateTime> DateTimeValue { get; set; }
        public Nullable<bool> BitValue { get; set; }
    
        public virtual a_custom_field_detail a_custom_field_detail { get; set; }
        public virtual a_receiving a_receiving { get; set; }
    }
}
