/*
 * Entity row holding one custom-field value for a write-off, keyed by a custom field detail, with
 * one typed column per kind of value.
 */
namespace Cyrivel.Data.Model
{
    using System;
    
    public partial class a_write_off_ext
    {
        public int WriteOffExtId { get; set; }
        public int WriteOffId { get; set; }
        public int CustomFieldDetailId { get; set; }
        public string StringValue { get; set; }
        /// <summary>
        /// Typed decimal, so it can hold fractional values despite its name.
        /// </summary>
        public Nullable<decimal> IntValue { get; set; }
        public Nullable<System.DateTime> DateTimeValue { get; set; }
        public Nullable<bool> BitValue { get; set; }
    
        public virtual a_custom_field_detail a_custom_field_detail { get; set; }
        public virtual a_write_off a_write_off { get; set; }
    }
}
