/*
 * Entity row holding one custom-field value for a zone, keyed by a custom field detail, with typed
 * string, number, date and bit columns.
 */
namespace Cyrivel.Data.Model
{
    using System;
    
    public partial class a_zone_ext
    {
        public int ZoneExtId { get; set; }
        public int ZoneId { get; set; }
        public int CustomFieldDetailId { get; set; }
        public string StringValue { get; set; }
        /// <summary>
        /// Typed decimal, so fractional values fit despite the name.
        /// </summary>
        public Nullable<decimal> IntValue { get; set; }
        public Nullable<System.DateTime> DateTimeValue { get; set; }
        public Nullable<bool> BitValue { get; set; }
    
        public virtual a_custom_field_detail a_custom_field_detail { get; set; }
        public virtual a_zone a_zone { get; set; }
    }
}
