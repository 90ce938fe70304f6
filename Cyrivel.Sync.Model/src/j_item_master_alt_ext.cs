/*
 * Holds one custom field value for an alternate item record, keyed by the int ItemMasterAltId and
 * a CustomFieldDetailId, with string, decimal, date and boolean slots.
 */
using System;

namespace Cyrivel.Sync.Model
{
    public class j_item_master_alt_ext
    {
        public int ItemMasterAltExtId { get; set; }
        public int ItemMasterAltId { get; set; }
        public int CustomFieldDetailId { get; set; }
        public string StringValue { get; set; }
        public decimal? IntValue { get; set; }
        public DateTime? DateTimeValue { get; set; }
        public bool? BitValue { get; set; }
        public j_item_master_alt_ext() 
        { }
    }
}
