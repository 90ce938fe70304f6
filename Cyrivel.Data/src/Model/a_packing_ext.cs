/*
 * Holds one custom-field value for a packing under the long PackingId, in nullable string,
 * decimal, date and bool slots. BitValue is a bool?, so it has three states: true, false and
 * unset.
 */
namespace Cyrivel.Data.Model
{
    using System;
    
    public class a_packing_ext
    {
        public long PackingExtId { get; set; }
        public long PackingId { get; set; }
        public int CustomFieldDetailId { get; set; }
        public string StringValue { get; set; }
        public Nullable<decimal> IntValue { get; set; }
        public Nullable<System.DateTime> DateTimeValue { get; set; }
        public Nullable<bool> BitValue { get; set; }
    
        public virtual a_custom_field_detail a_custom_field_detail { get; set; }
        public virtual a_packing a_packing { get; set; }
    }
}
