/*
 * Transaction header record: a type string, optional ids for receiving, order, picking, delivery
 * order, discrepancy, adjustment and misc sources, plus who made it and when.
 */
using System;

namespace Cyrivel.Sync.Model
{
    public class j_order_tran
    {
        public j_order_tran() { }

        public long OrderTranId { get; set; }
        public string TranType { get; set; }
        public long? ReceivingId { get; set; }
        public long? OrderId { get; set; }
        public long? PickingId { get; set; }
        public long? DeliveryOrderId { get; set; }
        /// <summary>
        /// DiscrepancyId is int? while the other source ids are long?.
        /// </summary>
        public int? DiscrepancyId { get; set; }
        public long? AdjustmentId { get; set; }
        public long? MiscId { get; set; }
        public int TransactionBy { get; set; }
        public DateTime TransactionDate { get; set; }
    }
}
