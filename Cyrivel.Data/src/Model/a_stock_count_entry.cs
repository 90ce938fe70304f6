/*
 * Stores one scan made during a stock count, with who scanned, when and in which attempt. It
 * records what was found through optional item serial, EPC, item master and SKU fields, with a
 * decimal count and an optional warehouse, zone and bin. It also collects the item transaction
 * detail rows linked to this entry, which the constructor starts as an empty set.
 */
namespace Cyrivel.Data.Model
{
    using System;
    using System.Collections.Generic;
    
    public partial class a_stock_count_entry
    {
        public a_stock_count_entry()
        {
            this.a_item_tran_detail = new HashSet<a_item_tran_detail>();
        }
    
        public long StockCountEntryId { get; set; }
        public long StockCountId { get; set; }
        public Nullable<long> ItemSerialId { get; set; }
        public Nullable<int> PackageCount { get; set; }
        /// <summary>
        /// Count is decimal, so fractional quantities such as 2.5 fit; PackageCount is a separate
        /// nullable int.
        /// </summary>
        public decimal Count { get; set; }
        public Nullable<int> WarehouseId { get; set; }
        public Nullable<int> ZoneId { get; set; }
        public Nullable<int> BinId { get; set; }
        public string Remark { get; set; }
        public int ScannedBy { get; set; }
        public System.DateTime ScannedDate { get; set; }
        public int Attempt { get; set; }
        public string VirtualZone { get; set; }
        public string EPC { get; set; }
        public bool IsRFID { get; set; }
        public Nullable<int> ItemMasterId { get; set; }
        public string SKU { get; set; }
    
        public virtual a_bin a_bin { get; set; }
        public virtual a_item_master a_item_master { get; set; }
        public virtual a_item_serial a_item_serial { get; set; }
        public virtual ICollection<a_item_tran_detail> a_item_tran_detail { get; set; }
        public virtual a_stock_count a_stock_count { get; set; }
        public virtual a_user a_user { get; set; }
        public virtual a_warehouse a_warehouse { get; set; }
        public virtual a_zone a_zone { get; set; }
    }
}
