/*
 * Holds one custom-field value for a region, keyed by int ids, unlike the long ids of the
 * receiving extensions. Each typed value column may be left null.
 */
namespace Cyrivel.Data.Model
{
    using System;
    
    public class a_region_ext
    {
        public int RegionExtId { get; set; }
        public int RegionId { get; set; }
        public int CustomFieldDetailId { get; set; }
        public string StringValue { get; set; }
        public Nullable<decimal> IntValue { get; set; }
        public Nullable<System.DateTime> DateTimeValue { get; set; }
        public Nullable<bool> BitValue { get; set; }
    
        public virtual a_custom_field_detail a_custom_field_detail { get; set; }
        public virtual a_region a_region { get; set; }
    }
}
