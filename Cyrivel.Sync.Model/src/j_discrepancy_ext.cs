/*
 * Holds one custom field value for a discrepancy header, keyed by the int DiscrepancyId and a
 * CustomFieldDetailId. IntValue is a nullable decimal.
 */
using System;

namespace Cyrivel.Sync.Model
{
    public class j_discrepancy_ext
    {
        public int DiscrepancyExtId { get; set; }
        public int DiscrepancyId { get; set; }
        public int CustomFieldDetailId { get; set; }
        public string StringValue { get; set; }
        public decimal? IntValue { get; set; }
        public DateTime? DateTimeValue { get; set; }
        public bool? BitValue { get; set; }
        public j_discrepancy_ext() 
        { }
    }
}
