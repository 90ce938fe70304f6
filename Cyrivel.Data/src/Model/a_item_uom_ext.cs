/*
 * Stores one custom field value for an item unit of measure, with one slot each for string,
 * decimal, date-time and bool values. The non-string slots are nullable, so the unused ones stay
 * null.
 */
namespace Cyrivel.Data.Model
{
    using System;
    
    public partial class a_item_uom_ext
    {
        public int ItemUomExtId { get; set; }
        public int ItemUomId { get; set; }
        public int CustomFieldDetailId { get; set; }
        public string StringValue { get; set; }
        public Nullable<decimal> IntValue { get; set; }
        public Nullable<System.DateTime> DateTimeValue { get; set; }
        public Nullable<bool> BitValue { get; set; }
    
        public virtual a_custom_field_detail a_custom_field_detail { get; set; }
        public virtual a_item_uom a_item_uom { get; set; }
    }
}
