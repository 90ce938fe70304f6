/*
 * Holds one custom field value for a discrepancy line, keyed by the int DiscrepancyDetailId and a
 * CustomFieldDetailId, with string, decimal, date and boolean value slots.
 */
using System;

namespace Cyrivel.Sync.Model
{
    public class j_discrepancy_detail_ext
    {
        public int DiscrepancyDetailExtId { get; set; }
        public int DiscrepancyDetailId { get; set; }
        public int CustomFieldDetailId { get; set; }
        public string StringValue { get; set; }
        public decimal? IntValue { get; set; }
        public DateTime? DateTimeValue { get; set; }
        public bool? BitValue { get; set; }
        public j_discrepancy_detail_ext() 
        { }
    }
}
