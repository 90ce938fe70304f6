/*
 * Holds one delivery order line: a long key, the long DeliveryOrderId of its parent, an int
 * ItemMasterId, six decimal quantities, and separate groups of sync and post tracking fields. It
 * has no logic of its own.
 */
using System;

namespace Cyrivel.Sync.Model
{
    public class j_delivery_order_detail
    {
        public j_delivery_order_detail() { }

        public long DeliveryOrderDetailId { get; set; }
        public long DeliveryOrderId { get; set; }
        public int ItemMasterId { get; set; }
        /// <summary>
        /// The six quantity fields are non-nullable decimals, so a new instance reads 0 for each
        /// until a caller sets it.
        /// </summary>
        public decimal Qty { get; set; }
        public decimal ReceivedQty { get; set; }
        public decimal PutawayQty { get; set; }
        public decimal LoanQty { get; set; }
        public decimal ReturnQty { get; set; }
        public decimal PostedQty { get; set; }
        public string Remarks { get; set; }
        public bool IsSynced { get; set; }
        public int? SyncedBy { get; set; }
        public DateTime? SyncedDate { get; set; }
        public int? SyncedCount { get; set; }
        public DateTime? SyncUpdatedDate { get; set; }
        public bool IsPosted { get; set; }
        public int? PostedBy { get; set; }
        public DateTime? PostedDate { get; set; }
        public int? PostedCount { get; set; }
        public DateTime? LastPostedDate { get; set; }
    }
}
