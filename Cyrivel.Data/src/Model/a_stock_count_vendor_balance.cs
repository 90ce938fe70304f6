/*
 * Records a vendor balance quantity per item and unit for a stock count. SKU and UOM are stored as
 * text beside the nullable item ids, along with an active flag and creator and deactivation
 * fields.
 */
namespace Cyrivel.Data.Model
{
    using System;
    
    public partial class a_stock_count_vendor_balance
    {
        public long StockCountVendorBalanceId { get; set; }
        public long StockCountId { get; set; }
        public Nullable<int> ItemMasterId { get; set; }
        public Nullable<int> ItemUomId { get; set; }
        public string SKU { get; set; }
        public string UOM { get; set; }
        public decimal BalanceQty { get; set; }
        public bool IsActive { get; set; }
        public int CreatedBy { get; set; }
        public System.DateTime CreatedDate { get; set; }
        public Nullable<int> DeactivatedBy { get; set; }
        public Nullable<System.DateTime> DeactivatedDate { get; set; }
    
        public virtual a_item_master a_item_master { get; set; }
        public virtual a_item_uom a_item_uom { get; set; }
        public virtual a_stock_count a_stock_count { get; set; }
        /// <summary>
        /// There are two a_user references beside CreatedBy and DeactivatedBy, and this class does
        /// not say which one follows which id.
        /// </summary>
        public virtual a_user a_user { get; set; }
        public virtual a_user a_user1 { get; set; }
    }
}
