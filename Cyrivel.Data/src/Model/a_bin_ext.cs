/*
 * Stores one custom field value for a bin, keyed by BinId and CustomFieldDetailId, with a separate
 * nullable column for each kind of value.
 */
namespace Cyrivel.Data.Model
{
    using System;

    public class a_bin_ext
    {
        public int BinExtId { get; set; }
        public int BinId { get; set; }
        public int CustomFieldDetailId { get; set; }
        public string StringValue { get; set; }
        /// <summary>
        /// IntValue is a nullable decimal, so it can hold fractions such as 2.5.
        /// </summary>
        public Nullable<decimal> IntValue { get; set; }
        public Nullable<System.DateTime> DateTimeValue { get; set; }
        public Nullable<bool> BitValue { get; set; }

        public virtual a_bin a_bin { get; set; }
        public virtual a_custom_field_detail a_custom_field_detail { get; set; }
    }
}
