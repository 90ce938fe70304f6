/*
 * Records one serial or RFID line under a completed stock count result, setting the system's
 * quantity, location and status flags against what was counted and where. Location ids come twice,
 * once under System names and once under Counted names, so bin, warehouse and zone each have two
 * virtual references.
 */
namespace Cyrivel.Data.Model
{
    using System;
    
    public partial class a_stock_count_complete_detail
    {
        public long StockCountCompleteDetailId { get; set; }
        public long StockCountCompleteId { get; set; }
        public Nullable<long> ItemSerialId { get; set; }
        public int SystemPackage { get; set; }
        public Nullable<decimal> SystemQty { get; set; }
        public bool IsCounted { get; set; }
        public Nullable<int> CountedPackage { get; set; }
        /// <summary>
        /// CountedQty is a non-nullable decimal, unlike SystemQty and AdjustQty, so an unset value
        /// reads as 0 and this field alone can't tell it from a zero count.
        /// </summary>
        public decimal CountedQty { get; set; }
        public Nullable<int> CountedBy { get; set; }
        public Nullable<System.DateTime> CountedDate { get; set; }
        public Nullable<decimal> AdjustQty { get; set; }
        public string EPC { get; set; }
        public bool IsRFID { get; set; }
        public Nullable<int> SystemWarehouseId { get; set; }
        public Nullable<int> SystemZoneId { get; set; }
        public Nullable<int> SystemBinId { get; set; }
        /// <summary>
        /// The four System status flags are nullable bools, so each has three states: true, false
        /// or null.
        /// </summary>
        public Nullable<bool> SystemIsActive { get; set; }
        public Nullable<bool> SystemIsIssued { get; set; }
        public Nullable<bool> SystemIsDisposed { get; set; }
        public Nullable<bool> SystemIsWriteOff { get; set; }
        public Nullable<int> CountedWarehouseId { get; set; }
        public Nullable<int> CountedZoneId { get; set; }
        public Nullable<int> CountedBinId { get; set; }
        public string Remark { get; set; }
        public string VirtualZone { get; set; }
    
        /// <summary>
        /// Paired references such as a_bin and a_bin1 sit beside the System and Counted location
        /// ids, but this class does not say which reference follows which id.
        /// </summary>
        public virtual a_bin a_bin { get; set; }
        public virtual a_bin a_bin1 { get; set; }
        public virtual a_item_serial a_item_serial { get; set; }
        public virtual a_stock_count_complete a_stock_count_complete { get; set; }
        public virtual a_user a_user { get; set; }
        public virtual a_warehouse a_warehouse { get; set; }
        public virtual a_warehouse a_warehouse1 { get; set; }
        public virtual a_zone a_zone { get; set; }
        public virtual a_zone a_zone1 { get; set; }
    }
}
