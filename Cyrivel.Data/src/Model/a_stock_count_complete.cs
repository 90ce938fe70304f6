/*
 * Holds one result row of a stock count for an item and unit of measure. It sets the system's
 * package and quantity against the counted ones for a given attempt and virtual zone, and owns the
 * per-serial detail rows that point back through StockCountCompleteId.
 */
namespace Cyrivel.Data.Model
{
    using System;
    using System.Collections.Generic;
    
    public partial class a_stock_count_complete
    {
        public a_stock_count_complete()
        {
            this.a_stock_count_complete_detail = new HashSet<a_stock_count_complete_detail>();
        }
    
        public long StockCountCompleteId { get; set; }
        public long StockCountId { get; set; }
        public Nullable<int> ItemMasterIdId { get; set; }
        public Nullable<int> ItemUomId { get; set; }
        public int SystemPackage { get; set; }
        public Nullable<decimal> SystemQty { get; set; }
        /// <summary>
        /// CountedPackage and CountedQty are nullable, so null, meaning no value stored, stays
        /// distinct from a counted zero.
        /// </summary>
        public Nullable<int> CountedPackage { get; set; }
        public Nullable<decimal> CountedQty { get; set; }
        public string VirtualZone { get; set; }
        public int Attempt { get; set; }
    
        public virtual a_item_master a_item_master { get; set; }
        public virtual a_item_uom a_item_uom { get; set; }
        public virtual a_stock_count a_stock_count { get; set; }
        public virtual ICollection<a_stock_count_complete_detail> a_stock_count_complete_detail { get; set; }
    }
}
