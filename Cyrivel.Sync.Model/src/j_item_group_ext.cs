/*
 * Holds one custom field value for an item group, keyed by the int ItemGroupId and a
 * CustomFieldDetailId, with string, decimal, date and boolean slots.
 */
using System;

namespace Cyrivel.Sync.Model
{
    public class j_item_group_ext
    {
        public int ItemGroupExtId { get; set; }
        public int ItemGroupId { get; set; }
        public int CustomFieldDetailId { get; set; }
        public string StringValue { get; set; }
        public decimal? IntValue { get; set; }
        public DateTime? DateTimeValue { get; set; }
        public bool? BitValue { get; set; }
        public j_item_group_ext() 
        { }
    }
}
