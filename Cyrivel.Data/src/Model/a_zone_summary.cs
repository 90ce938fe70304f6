/*
 * Entity holding a running decimal count for one item master and unit of measure within one zone,
 * with its own dated log rows. It has only creation and update dates and no user fields.
 */
namespace Cyrivel.Data.Model
{
    using System;
    using System.Collections.Generic;
    
    public partial class a_zone_summary
    {
        public a_zone_summary()
        {
            // The log collection starts empty so log rows can be appended straight away.
            this.a_zone_summary_log = new HashSet<a_zone_summary_log>();
        }
    
        public int ZoneSummaryId { get; set; }
        public int ZoneId { get; set; }
        /// <summary>
        /// The item and its unit together with ZoneId identify what is counted; nothing in this
        /// class stops duplicate combinations.
        /// </summary>
        public int ItemMasterId { get; set; }
        public int ItemUomId { get; set; }
        public decimal Count { get; set; }
        public bool IsActive { get; set; }
        public System.DateTime CreatedDate { get; set; }
        public Nullable<System.DateTime> UpdatedDate { get; set; }
    
        public virtual a_item_master a_item_master { get; set; }
        public virtual a_item_uom a_item_uom { get; set; }
        public virtual a_zone a_zone { get; set; }
        public virtual ICollection<a_zone_summary_log> a_zone_summary_log { get; set; }
    }
}
