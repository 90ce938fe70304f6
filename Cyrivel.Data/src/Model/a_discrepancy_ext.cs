/*
 * Stores one custom field value for a discrepancy, linking it (DiscrepancyId) to a field
 * definition (CustomFieldDetailId) and holding the value in one of four nullable typed columns.
 */
using System;

namespace Cyrivel.Data.Model
{
    public partial class a_discrepancy_ext
    {
        public int DiscrepancyExtId { get; set; }
        public int DiscrepancyId { get; set; }
        public int CustomFieldDetailId { get; set; }
        public string StringValue { get; set; }
        public Nullable<decimal> IntValue { get; set; }
        public Nullable<System.DateTime> DateTimeValue { get; set; }
        public Nullable<bool> BitValue { get; set; }
    
        public virtual a_custom_field_detail a_custom_field_detail { get; set; }
        public virtual a_discrepancy a_discrepancy { get; set; }
    }
}
