/*
 * Holds one custom field value for an entity group, keyed by the int EntityGroupId and a
 * CustomFieldDetailId, with string, decimal, date and boolean slots.
 */
using System;

namespace Cyrivel.Sync.Model
{
    public class j_entity_group_ext
    {
        public int EntityGroupExtId { get; set; }
        public int EntityGroupId { get; set; }
        public int CustomFieldDetailId { get; set; }
        public string StringValue { get; set; }
        public decimal? IntValue { get; set; }
        public DateTime? DateTimeValue { get; set; }
        public bool? BitValue { get; set; }
        public j_entity_group_ext() 
        { }
    }
}
