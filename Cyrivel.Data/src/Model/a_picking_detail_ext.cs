/*
 * Stores one custom-field value for a picking line, keyed by PickingDetailId and
 * CustomFieldDetailId, with typed nullable columns for a string, number, date or flag.
 */
namespace Cyrivel.Data.Model
{
    using System;
    
    public partial class a_picking_detail_ext
    {
        public long PickingDetailExtId { get; set; }
        public long PickingDetailId { get; set; }
        public int CustomFieldDetailId { get; set; }
        public string StringValue { get; set; }
        /// <summary>
        /// Holds a decimal?, so a value such as 2.5 fits as it is.
        /// </summary>
        public Nullable<decimal> IntValue { get; set; }
        public Nullable<System.DateTime> DateTimeValue { get; set; }
        public Nullable<bool> BitValue { get; set; }
    
        public virtual a_custom_field_detail a_custom_field_detail { get; set; }
        public virtual a_picking_detail a_picking_detail { get; set; }
    }
}
