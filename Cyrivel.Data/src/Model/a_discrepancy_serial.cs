/*
 * Ties one delivery order serial to a discrepancy line, with a quantity, an optional Package value
 * and flags for active, received and put away, each stage with who and when. Item transaction
 * details can refer to it through its a_item_tran_detail collection, which the constructor starts
 * empty.
 */
using System;
using System.Collections.Generic;

namespace Cyrivel.Data.Model
{
    public partial class a_discrepancy_serial
    {
        public a_discrepancy_serial()
        {
            this.a_item_tran_detail = new HashSet<a_item_tran_detail>();
        }
    
        public int DiscrepancySerialId { get; set; }
        public int DiscrepancyDetailId { get; set; }
        public long DeliveryOrderSerialId { get; set; }
        /// <summary>
        /// Decimal, so a fractional quantity can be recorded against a single serial.
        /// </summary>
        public decimal Qty { get; set; }
        public Nullable<int> Package { get; set; }
        public bool IsActive { get; set; }
        public bool IsReceived { get; set; }
        public bool IsPutaway { get; set; }
        public int CreatedBy { get; set; }
        public System.DateTime CreatedDate { get; set; }
        public Nullable<int> ReceivedBy { get; set; }
        public Nullable<System.DateTime> ReceivedDate { get; set; }
        public Nullable<int> PutawayBy { get; set; }
        public Nullable<System.DateTime> PutawayDate { get; set; }
        public Nullable<int> DeactivatedBy { get; set; }
        public Nullable<System.DateTime> DeactivatedDate { get; set; }
    
        public virtual a_delivery_order_serial a_delivery_order_serial { get; set; }
        public virtual a_discrepancy_detail a_discrepancy_detail { get; set; }
        public virtual ICollection<a_item_tran_detail> a_item_tran_detail { get; set; }
        /// <summary>
        /// Four user references sit beside CreatedBy, ReceivedBy, PutawayBy and DeactivatedBy;
        /// their names do not say which id each one follows.
        /// </summary>
        public virtual a_user a_user { get; set; }
        public virtual a_user a_user1 { get; set; }
        public virtual a_user a_user2 { get; set; }
        public virtual a_user a_user3 { get; set; }
    }
}
