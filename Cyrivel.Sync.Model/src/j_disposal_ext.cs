/*
 * Holds one custom field value for a disposal, keyed by the int DisposalId and a
 * CustomFieldDetailId, with string, decimal, date and boolean slots.
 */
using System;

namespace Cyrivel.Sync.Model
{
    public class j_disposal_ext
    {
        public int DisposalExtId { get; set; }
        public int DisposalId { get; set; }
        public int CustomFieldDetailId { get; set; }
        public string StringValue { get; set; }
        public decimal? IntValue { get; set; }
        public DateTime? DateTimeValue { get; set; }
        public bool? BitValue { get; set; }
        public j_disposal_ext() 
        { }
    }
}
