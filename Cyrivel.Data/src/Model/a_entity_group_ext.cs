/*
 * Stores one custom-field value for an entity group, keyed by EntityGroupId and
 * CustomFieldDetailId, using string, decimal, date-time or bool slots; IntValue keeps fractions
 * such as 0.5 unrounded.
 */
using System;

namespace Cyrivel.Data.Model
{
    public class a_entity_group_ext
    {
        public int EntityGroupExtId { get; set; }
        public int EntityGroupId { get; set; }
        public int CustomFieldDetailId { get; set; }
        public string StringValue { get; set; }
        public Nullable<decimal> IntValue { get; set; }
        public Nullable<System.DateTime> DateTimeValue { get; set; }
        public Nullable<bool> BitValue { get; set; }
        public virtual a_custom_field_detail a_custom_field_detail { get; set; }
        public virtual a_entity_group a_entity_group { get; set; }
    }
}
