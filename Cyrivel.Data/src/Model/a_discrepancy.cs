/*
 * Records a discrepancy raised against one delivery order in a given company and warehouse, with a
 * reference number, a TranType string, remark, reason and flags for active, received, put away,
 * closed and cancelled. Each of those stages has who-and-when fields, and updates are tracked the
 * same way. Its lines are a_discrepancy_detail rows, its custom values a_discrepancy_ext rows, and
 * order transactions can point to it. The constructor starts those three collections empty.
 */
using System;
using System.Collections.Generic;

namespace Cyrivel.Data.Model
{
    public partial class a_discrepancy
    {
        public a_discrepancy()
        {
            this.a_discrepancy_detail = new HashSet<a_discrepancy_detail>();
            this.a_discrepancy_ext = new HashSet<a_discrepancy_ext>();
            this.a_order_tran = new HashSet<a_order_tran>();
        }
    
        /// <summary>
        /// The key is an int, while DeliveryOrderId below is a long to match the key type of
        /// a_delivery_order.
        /// </summary>
        public int DiscrepancyId { get; set; }
        public int CompanyId { get; set; }
        public int WarehouseId { get; set; }
        public long DeliveryOrderId { get; set; }
        public string DiscrepancyRefNo { get; set; }
        /// <summary>
        /// Free text; this class puts no limit on the values it may take.
        /// </summary>
        public string TranType { get; set; }
        public string Remark { get; set; }
        public string Reason { get; set; }
        public bool IsActive { get; set; }
        /// <summary>
        /// Each flag stands alone; nothing here enforces an order such as received before put away,
        /// or stops closed and cancelled from both being set.
        /// </summary>
        public bool IsReceived { get; set; }
        public bool IsPutaway { get; set; }
        public bool IsClosed { get; set; }
        public bool IsCancelled { get; set; }
        public int CreatedBy { get; set; }
        public System.DateTime CreatedDate { get; set; }
        public Nullable<int> UpdatedBy { get; set; }
        public Nullable<System.DateTime> UpdatedDate { get; set; }
        public Nullable<int> ReceivedBy { get; set; }
        public Nullable<System.DateTime> ReceivedDate { get; set; }
        public Nullable<int> PutawayBy { get; set; }
        public Nullable<System.DateTime> PutawayDate { get; set; }
        public Nullable<int> ClosedBy { get; set; }
        public Nullable<System.DateTime> ClosedDate { get; set; }
        public Nullable<int> CancelledBy { get; set; }
        public Nullable<System.DateTime> CancelledDate { get; set; }
    
        public virtual a_company a_company { get; set; }
        public virtual a_delivery_order a_delivery_order { get; set; }
        public virtual ICollection<a_discrepancy_detail> a_discrepancy_detail { get; set; }
        public virtual ICollection<a_discrepancy_ext> a_discrepancy_ext { get; set; }
        public virtual ICollection<a_order_tran> a_order_tran { get; set; }
        /// <summary>
        /// Six user references sit beside six ...By ids (created, updated, received, put away,
        /// closed, cancelled); their names do not say which id each one follows.
        /// </summary>
        public virtual a_user a_user { get; set; }
        public virtual a_user a_user1 { get; set; }
        public virtual a_user a_user2 { get; set; }
        public virtual a_user a_user3 { get; set; }
        public virtual a_user a_user4 { get; set; }
        public virtual a_user a_user5 { get; set; }
        public virtual a_warehouse a_warehouse { get; set; }
    }
}
