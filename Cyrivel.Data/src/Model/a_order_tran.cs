/*
 * Records one transaction of type TranType, with the acting user id and the time. It points to its
 * source document through nullable ids for receiving, order, picking, delivery order, discrepancy,
 * adjustment and misc, and owns per-line details. Nothing here limits how many of those ids are
 * set at once.
 */
namespace Cyrivel.Data.Model
{
    using System;
    using System.Collections.Generic;
    
    public class a_order_tran
    {
        public a_order_tran()
        {
            this.a_order_tran_detail = new HashSet<a_order_tran_detail>();
        }
    
        public long OrderTranId { get; set; }
        public string TranType { get; set; }
        public Nullable<long> ReceivingId { get; set; }
        public Nullable<long> OrderId { get; set; }
        public Nullable<long> PickingId { get; set; }
        public Nullable<long> DeliveryOrderId { get; set; }
        /// <summary>
        /// An int? where the other source ids are long?, so a value copied in from a long must fit
        /// in an int.
        /// </summary>
        public Nullable<int> DiscrepancyId { get; set; }
        public Nullable<long> AdjustmentId { get; set; }
        public Nullable<long> MiscId { get; set; }
        public int TransactionBy { get; set; }
        public System.DateTime TransactionDate { get; set; }
    
        public virtual a_adjustment a_adjustment { get; set; }
        public virtual a_delivery_order a_delivery_order { get; set; }
        public virtual a_discrepancy a_discrepancy { get; set; }
        public virtual a_misc a_misc { get; set; }
        public virtual a_order a_order { get; set; }
        public virtual ICollection<a_order_tran_detail> a_order_tran_detail { get; set; }
        public virtual a_picking a_picking { get; set; }
        public virtual a_receiving a_receiving { get; set; }
    }
}
