/*
 * Holds one stock movement record for a single item master. It has optional origin and destination
 * warehouse, sub-warehouse, zone and bin ids, and totals for packages, quantity and value. It also
 * records which warehouse the movement belongs to and who recorded it when. Its per-serial lines
 * sit in a_item_tran_detail, and each line carries ItemTranId and a back reference to this record.
 */
namespace Cyrivel.Data.Model
{
    using System;
    using System.Collections.Generic;
    
    public partial class a_item_tran
    {
        public a_item_tran()
        {
            // The collection starts as an empty HashSet, so lines can be added to a new record
            // without a null check. Adding an object that is already present by its Equals leaves
            // the count unchanged.
            this.a_item_tran_detail = new HashSet<a_item_tran_detail>();
        }
    
        public long ItemTranId { get; set; }
        public string TransactionId { get; set; }
        public string TranType { get; set; }
        public bool IsInventoryTransaction { get; set; }
        public int ItemMasterId { get; set; }
        /// <summary>
        /// Each origin and destination id is nullable on its own, so a record can name only one
        /// side, both sides or neither.
        /// </summary>
        public Nullable<int> OriginWarehouseId { get; set; }
        public Nullable<int> DestinationWarehouseId { get; set; }
        public Nullable<int> OriginSubWarehouseId { get; set; }
        public Nullable<int> DestinationSubWarehouseId { get; set; }
        public Nullable<int> OriginZoneId { get; set; }
        public Nullable<int> DestinationZoneId { get; set; }
        public Nullable<int> OriginBinId { get; set; }
        public Nullable<int> DestinationBinId { get; set; }
        public Nullable<int> TotalPackages { get; set; }
        public decimal TotalQty { get; set; }
        public decimal TotalValue { get; set; }
        public int TransactionWarehouseId { get; set; }
        public int TransactionBy { get; set; }
        public System.DateTime TransactionDate { get; set; }
        public string Remark { get; set; }
    
        /// <summary>
        /// Several references share a type and differ only by a numeric suffix, and nothing in the
        /// class ties a_bin or a_bin1 to OriginBinId or DestinationBinId.
        /// </summary>
        public virtual a_bin a_bin { get; set; }
        public virtual a_bin a_bin1 { get; set; }
        public virtual a_item_master a_item_master { get; set; }
        public virtual ICollection<a_item_tran_detail> a_item_tran_detail { get; set; }
        public virtual a_sub_warehouse a_sub_warehouse { get; set; }
        public virtual a_sub_warehouse a_sub_warehouse1 { get; set; }
        public virtual a_user a_user { get; set; }
        public virtual a_warehouse a_warehouse { get; set; }
        public virtual a_warehouse a_warehouse1 { get; set; }
        public virtual a_warehouse a_warehouse2 { get; set; }
        public virtual a_zone a_zone { get; set; }
        public virtual a_zone a_zone1 { get; set; }
    }
}
