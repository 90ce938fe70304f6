/*
 * Holds a summary row per warehouse, item master and unit, with a decimal Count, an optional
 * StockLevelPercentage and three decimal value fields. It also has a collection of
 * a_warehouse_summary_log rows.
 */
namespace Cyrivel.Data.Model
{
    using System;
    using System.Collections.Generic;
    
    public partial class a_warehouse_summary
    {
        /// <summary>
        /// Starts the log collection as an empty HashSet so log rows can be added to a new summary
        /// at once.
        /// </summary>
        public a_warehouse_summary()
        {
            this.a_warehouse_summary_log = new HashSet<a_warehouse_summary_log>();
        }
    
        public int WarehouseSummaryId { get; set; }
        public int WarehouseId { get; set; }
        public int ItemMasterId { get; set; }
        public int ItemUomId { get; set; }
        public decimal Count { get; set; }
        /// <summary>
        /// StockLevelPercentage is nullable, so null means no value was set, which differs from a
        /// stored 0.
        /// </summary>
        public Nullable<decimal> StockLevelPercentage { get; set; }
        public decimal Value { get; set; }
        public decimal Value2 { get; set; }
        public decimal Value3 { get; set; }
        public bool IsActive { get; set; }
        public System.DateTime CreatedDate { get; set; }
        public Nullable<System.DateTime> UpdatedDate { get; set; }
    
        public virtual a_item_master a_item_master { get; set; }
        public virtual a_item_uom a_item_uom { get; set; }
        public virtual a_warehouse a_warehouse { get; set; }
        public virtual ICollection<a_warehouse_summary_log> a_warehouse_summary_log { get; set; }
    }
}
