/*
 * One line of a discrepancy, tied to its a_discrepancy and to the a_delivery_order_detail line it
 * concerns, with the discrepancy quantity and how much of it has been received and put away.
 * Serial-level entries sit in a_discrepancy_serial, custom values in a_discrepancy_detail_ext, and
 * order transaction details can refer to the line.
 */
using System;
using System.Collections.Generic;

namespace Cyrivel.Data.Model
{
    public partial class a_discrepancy_detail
    {
        public a_discrepancy_detail()
        {
            this.a_order_tran_detail = new HashSet<a_order_tran_detail>();
            this.a_discrepancy_detail_ext = new HashSet<a_discrepancy_detail_ext>();
            this.a_discrepancy_serial = new HashSet<a_discrepancy_serial>();
        }
    
        public int DiscrepancyDetailId { get; set; }
        public int DiscrepancyId { get; set; }
        /// <summary>
        /// A long, matching the key type of a_delivery_order_detail, while this row's own key is an
        /// int.
        /// </summary>
        public long DeliveryOrderDetailId { get; set; }
        /// <summary>
        /// All three quantities are decimal; nothing here keeps ReceivedQty or PutawayQty within
        /// DiscrepancyQty.
        /// </summary>
        public decimal DiscrepancyQty { get; set; }
        public decimal ReceivedQty { get; set; }
        public decimal PutawayQty { get; set; }
        public string Remark { get; set; }
        public bool IsActive { get; set; }
        public int CreatedBy { get; set; }
        public System.DateTime CreatedDate { get; set; }
        public Nullable<int> UpdatedBy { get; set; }
        public Nullable<System.DateTime> UpdatedDate { get; set; }
        public Nullable<int> DeactivatedBy { get; set; }
        public Nullable<System.DateTime> DeactivatedDate { get; set; }
    
        public virtual a_delivery_order_detail a_delivery_order_detail { get; set; }
        public virtual a_discrepancy a_discrepancy { get; set; }
        public virtual ICollection<a_order_tran_detail> a_order_tran_detail { get; set; }
        public virtual ICollection<a_discrepancy_detail_ext> a_discrepancy_detail_ext { get; set; }
        public virtual ICollection<a_discrepancy_serial> a_discrepancy_serial { get; set; }
        /// <summary>
        /// Three user references sit beside CreatedBy, UpdatedBy and DeactivatedBy; their names do
        /// not say which is which.
        /// </summary>
        public virtual a_user a_user { get; set; }
        public virtual a_user a_user1 { get; set; }
        public virtual a_user a_user2 { get; set; }
    }
}
