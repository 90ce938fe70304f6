/*
 * Stores one custom-field value for a picking header, keyed by PickingId and CustomFieldDetailId,
 * with nullable string, decimal, date and bit columns; nothing here limits a row to one filled
 * column.
 */
namespace Cyrivel.Data.Model
{
    using System;
    
    public partial class a_picking_ext
    {
        public long PickingExtId { get; set; }
        public long PickingId { get; set; }
        public int CustomFieldDetailId { get; set; }
        public string StringValue { get; set; }
        public Nullable<decimal> IntValue { get; set; }
        public Nullable<System.DateTime> DateTimeValue { get; set; }
        public Nullable<bool> BitValue { get; set; }
    
        public virtual a_custom_field_detail a_custom_field_detail { get; set; }
        public virtual a_picking a_picking { get; set; }
    }
}
