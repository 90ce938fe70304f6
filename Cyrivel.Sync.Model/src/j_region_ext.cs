/*
 * Plain data record holding one custom-field value for a region, keyed by int RegionId and
 * CustomFieldDetailId, with nullable typed value slots.
 */
using System;

namespace Cyrivel.Sync.Model
{
    public class j_region_ext
    {

        public int RegionExtId { get; set; }
        public int RegionId { get; set; }
        public int CustomFieldDetailId { get; set; }
        public string StringValue { get; set; }
        public decimal? IntValue { get; set; }
        public DateTime? DateTimeValue { get; set; }
        public bool? BitValue { get; set; }
        public j_region_ext()
        {
        }
    }
}
