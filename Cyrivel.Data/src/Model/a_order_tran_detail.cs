/*
 * Records one line of a transaction under a required OrderTranId. It points to the affected line
 * through nullable ids for receiving, order, picking, delivery order, discrepancy, adjustment
 * serial and misc. The old and new values are kept as strings, alongside an IsEdited flag.
 */
namespace Cyrivel.Data.Model
{
    using System;
    
    public class a_order_tran_detail
    {
        public long OrderTranDetailId { get; set; }
        public long OrderTranId { get; set; }
        public Nullable<long> ReceivingDetailId { get; set; }
        public Nullable<long> OrderDetailId { get; set; }
        public Nullable<long> PickingDetailId { get; set; }
        public Nullable<long> DeliveryOrderDetailId { get; set; }
        public Nullable<int> DiscrepancyDetailId { get; set; }
        public Nullable<long> AdjustmentSerialId { get; set; }
        public Nullable<long> MiscDetailId { get; set; }
        /// <summary>
        /// Plain strings that the class neither parses nor checks, so any text, or null, can be
        /// stored in either.
        /// </summary>
        public string JsonOldValue { get; set; }
        public string JsonNewValue { get; set; }
        public bool IsEdited { get; set; }
    
        public virtual a_adjustment_serial a_adjustment_serial { get; set; }
        public virtual a_delivery_order_detail a_delivery_order_detail { get; set; }
        public virtual a_discrepancy_detail a_discrepancy_detail { get; set; }
        public virtual a_misc_detail a_misc_detail { get; set; }
        public virtual a_order_detail a_order_detail { get; set; }
        public virtual a_order_tran a_order_tran { get; set; }
        public virtual a_picking_detail a_picking_detail { get; set; }
        public virtual a_receiving_detail a_receiving_detail { get; set; }
    }
}
