/*
 * One item serial checked under a QC order, with a pass flag, a free-text Reason, an optional
 * QcReasonId, QC quantities and create and deactivate audit fields. Detailed results go in
 * a_qc_serial_result, and linked item transaction details go in a_item_tran_detail.
 */
namespace Cyrivel.Data.Model
{
    using System;
    using System.Collections.Generic;
    
    public partial class a_qc_order_serial
    {
        public a_qc_order_serial()
        {
            this.a_item_tran_detail = new HashSet<a_item_tran_detail>();
            this.a_qc_serial_result = new HashSet<a_qc_serial_result>();
        }
    
        public int QcOrderSerialId { get; set; }
        public int QcOrderId { get; set; }
        public long ItemSerialId { get; set; }
        public Nullable<int> ItemMasterId { get; set; }
        /// <summary>
        /// IsPass is a plain bool that starts as false, so a new row reads as not passed until it
        /// is set.
        /// </summary>
        public bool IsPass { get; set; }
        public string Reason { get; set; }
        public bool IsActive { get; set; }
        public int CreatedBy { get; set; }
        public System.DateTime CreatedDate { get; set; }
        public Nullable<int> DeactivatedBy { get; set; }
        public Nullable<System.DateTime> DeactivatedDate { get; set; }
        /// <summary>
        /// The Reason text and QcReasonId are separate, and filling one does not fill the other.
        /// </summary>
        public Nullable<int> QcReasonId { get; set; }
        /// <summary>
        /// QcQty and QcNgQty are independent decimals; this class does not check QcNgQty against
        /// QcQty.
        /// </summary>
        public decimal QcQty { get; set; }
        public decimal QcNgQty { get; set; }
    
        public virtual a_item_master a_item_master { get; set; }
        public virtual a_item_serial a_item_serial { get; set; }
        public virtual ICollection<a_item_tran_detail> a_item_tran_detail { get; set; }
        public virtual a_qc_order a_qc_order { get; set; }
        public virtual a_qc_reason a_qc_reason { get; set; }
        public virtual ICollection<a_qc_serial_result> a_qc_serial_result { get; set; }
        public virtual a_user a_user { get; set; }
        public virtual a_user a_user1 { get; set; }
    }
}
