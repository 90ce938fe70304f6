/*
 * Holds one custom field value for an entity, keyed by the int EntityId and a CustomFieldDetailId,
 * with string, decimal, date and boolean slots.
 */
using System;

namespace Cyrivel.Sync.Model
{
    public class j_entity_ext
    {
        public int EntityExtId { get; set; }
        public int EntityId { get; set; }
        public int CustomFieldDetailId { get; set; }
        public string StringValue { get; set; }
        public decimal? IntValue { get; set; }
        public DateTime? DateTimeValue { get; set; }
        public bool? BitValue { get; set; }
        public j_entity_ext() 
        { }
    }
}
