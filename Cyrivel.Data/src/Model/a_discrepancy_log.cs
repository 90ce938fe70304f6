/*
 * One log entry about a discrepancy event, with Operation and Status kept as strings, a
 * description and remark, the item involved and, optionally, the item serial and the delivery
 * order serial. It also records the warehouse, an optional origin warehouse, an active flag and
 * who created it and when.
 */
using System;

namespace Cyrivel.Data.Model
{
    public partial class a_discrepancy_log
    {
        public long DiscrepancyLogId { get; set; }
        public string Operation { get; set; }
        public string Description { get; set; }
        public Nullable<long> ItemSerialId { get; set; }
        public int ItemMasterId { get; set; }
        public string Status { get; set; }
        /// <summary>
        /// Two warehouse ids: OriginWarehouseId is optional and WarehouseId required, and the
        /// references a_warehouse and a_warehouse1 do not show by name which id each follows.
        /// </summary>
        public Nullable<int> OriginWarehouseId { get; set; }
        public Nullable<long> DeliveryOrderSerialId { get; set; }
        public bool IsActive { get; set; }
        public string Remark { get; set; }
        public int WarehouseId { get; set; }
        public int CreatedBy { get; set; }
        public System.DateTime CreatedDate { get; set; }
    
        public virtual a_delivery_order_serial a_delivery_order_serial { get; set; }
        public virtual a_item_master a_item_master { get; set; }
        public virtual a_item_serial a_item_serial { get; set; }
        public virtual a_user a_user { get; set; }
        public virtual a_warehouse a_warehouse { get; set; }
        public virtual a_warehouse a_warehouse1 { get; set; }
    }
}
