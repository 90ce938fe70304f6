/*
 * Stores one custom field value for a discrepancy line, linking the line (DiscrepancyDetailId) to
 * a field definition (CustomFieldDetailId) and holding the value in one of four nullable typed
 * columns.
 */
using System;

namespace Cyrivel.Data.Model
{
    public partial class a_discrepancy_detail_ext
    {
        public int DiscrepancyDetailExtId { get; set; }
        public int DiscrepancyDetailId { get; set; }
        public int CustomFieldDetailId { get; set; }
        public string StringValue { get; set; }
        /// <summary>
        /// Declared decimal despite its name, so a fractional value such as 2.5 keeps its digits.
        /// </summary>
        public Nullable<decimal> IntValue { get; set; }
        public Nullable<System.DateTime> DateTimeValue { get; set; }
        public Nullable<bool> BitValue { get; set; }
    
        public virtual a_custom_field_detail a_custom_field_detail { get; set; }
        public virtual a_discrepancy_detail a_discrepancy_detail { get; set; }
    }
}
