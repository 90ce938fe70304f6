/*
 * Holds one custom field value for a dispose reason, keyed by the int DisposeReasonId and a
 * CustomFieldDetailId, with string, decimal, date and boolean slots.
 */
using System;

namespace Cyrivel.Sync.Model
{
    public class j_dispose_reason_ext
    {
        public int DisposeReasonExtId { get; set; }
        public int DisposeReasonId { get; set; }
        public int CustomFieldDetailId { get; set; }
        public string StringValue { get; set; }
        public decimal? IntValue { get; set; }
        public DateTime? DateTimeValue { get; set; }
        public bool? BitValue { get; set; }
        public j_dispose_reason_ext() 
        { }
    }
}
