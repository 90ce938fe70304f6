/*
 * Represents one order header for a company and warehouse, with transfer, loan, approval and
 * rejection data. It tracks a lifecycle of reserving, picking, issuing a delivery order, issuing,
 * closing and cancelling. Most lifecycle steps pair a bool flag with a nullable By id and Date,
 * and the class sets none of these for the others, so each must be assigned explicitly. It also
 * tracks syncing and posting and owns delivery orders, misc rows, lines, extension values,
 * transactions and pickings.
 */
namespace Cyrivel.Data.Model
{
    using System;
    using System.Collections.Generic;
    
    public class a_order
    {
        /// <summary>
        /// All six collections start as empty sets, so a new order can take lines, pickings and the
        /// rest at once without a null check.
        /// </summary>
        public a_order()
        {
            this.a_delivery_order = new HashSet<a_delivery_order>();
            this.a_misc = new HashSet<a_misc>();
            this.a_order_detail = new HashSet<a_order_detail>();
            this.a_order_ext = new HashSet<a_order_ext>();
            this.a_order_tran = new HashSet<a_order_tran>();
            this.a_picking = new HashSet<a_picking>();
        }
    
        /// <summary>
        /// A long, matching the long OrderId on a_order_detail and a_order_ext and the nullable one
        /// on a_order_tran.
        /// </summary>
        public long OrderId { get; set; }
        public int CompanyId { get; set; }
        public int WarehouseId { get; set; }
        public Nullable<int> SubWarehouseId { get; set; }
        /// <summary>
        /// IsTransfer and TransferType are set independently. Nothing here requires TransferType to
        /// be filled when IsTransfer is true, or empty when it is false.
        /// </summary>
        public bool IsTransfer { get; set; }
        public string TransferType { get; set; }
        public bool IsLoan { get; set; }
        public bool IsApproved { get; set; }
        public bool IsRejected { get; set; }
        public string RejectedRemark { get; set; }
        /// <summary>
        /// The destination warehouse and sub-warehouse ids are nullable while the source
        /// WarehouseId is required, so an order may leave both destinations null.
        /// </summary>
        public Nullable<int> DestinationWarehouseId { get; set; }
        public Nullable<int> DestinationSubWarehouseId { get; set; }
        public string DocType { get; set; }
        public string RefNo { get; set; }
        public Nullable<int> CustomerId { get; set; }
        public Nullable<int> TargetEntityId { get; set; }
        public string PORefNo { get; set; }
        public string INVRefNo { get; set; }
        /// <summary>
        /// DeliveryDate is a nullable DateTime and DeliveryDate2 a free string; neither is derived
        /// from the other.
        /// </summary>
        public Nullable<System.DateTime> DeliveryDate { get; set; }
        public string DeliveryDate2 { get; set; }
        public string Remark { get; set; }
        public string Attachment { get; set; }
        public string ClosingRemark { get; set; }
        public string BookingRemark { get; set; }
        public string DestRemark { get; set; }
        public string ShipRemark { get; set; }
        public string Reason { get; set; }
        public bool IsActive { get; set; }
        /// <summary>
        /// IsCompleted pairs only with CompletedDate, and IsReserved has no audit fields at all,
        /// unlike the flags further down that each have a By and a Date.
        /// </summary>
        public bool IsCompleted { get; set; }
        public Nullable<System.DateTime> CompletedDate { get; set; }
        public bool IsReserved { get; set; }
        public bool IsPicked { get; set; }
        public bool IsIssuedDO { get; set; }
        public bool IsIssued { get; set; }
        public bool IsClosed { get; set; }
        public bool IsCancelled { get; set; }
        public int CreatedBy { get; set; }
        public System.DateTime CreatedDate { get; set; }
        public Nullable<int> UpdatedBy { get; set; }
        public Nullable<System.DateTime> UpdatedDate { get; set; }
        public Nullable<int> ApprovalBy { get; set; }
        public Nullable<System.DateTime> ApprovalDate { get; set; }
        public Nullable<int> RejectedBy { get; set; }
        public Nullable<System.DateTime> RejectedDate { get; set; }
        public Nullable<int> PickedBy { get; set; }
        public Nullable<System.DateTime> PickedDate { get; set; }
        public Nullable<int> IssuedDOBy { get; set; }
        public Nullable<System.DateTime> IssuedDODate { get; set; }
        public Nullable<int> IssuedBy { get; set; }
        public Nullable<System.DateTime> IssuedDate { get; set; }
        public Nullable<int> ClosedBy { get; set; }
        public Nullable<System.DateTime> ClosedDate { get; set; }
        public Nullable<int> CancelledBy { get; set; }
        public Nullable<System.DateTime> CancelledDate { get; set; }
        /// <summary>
        /// The sync and posting counters are nullable ints, so a row can hold null rather than 0.
        /// In C#, null plus 1 stays null, so code that increments them must treat null as a
        /// starting value.
        /// </summary>
        public bool IsSynced { get; set; }
        public Nullable<int> SyncedBy { get; set; }
        public Nullable<System.DateTime> SyncedDate { get; set; }
        public Nullable<int> SyncCount { get; set; }
        public Nullable<System.DateTime> SyncUpdatedDate { get; set; }
        public bool IsPosted { get; set; }
        public Nullable<int> PostedBy { get; set; }
        public Nullable<System.DateTime> PostedDate { get; set; }
        public Nullable<int> PostedCount { get; set; }
        public Nullable<System.DateTime> LastPostedDate { get; set; }
        public Nullable<long> IntegrationKey { get; set; }
        public Nullable<long> IntegrationKey2 { get; set; }
        public Nullable<int> VendorId { get; set; }
        public Nullable<int> AreaId { get; set; }
        public string TargetOrderNo { get; set; }
        public Nullable<int> PickerUserId { get; set; }
    
        /// <summary>
        /// a_user through a_user10 are eleven references of one type. a_warehouse and a_warehouse1,
        /// and a_sub_warehouse and a_sub_warehouse1, come in pairs. The suffix alone does not tell
        /// which id property each one follows.
        /// </summary>
        public virtual a_company a_company { get; set; }
        public virtual a_customer a_customer { get; set; }
        public virtual ICollection<a_delivery_order> a_delivery_order { get; set; }
        public virtual a_entity a_entity { get; set; }
        public virtual ICollection<a_misc> a_misc { get; set; }
        public virtual ICollection<a_order_detail> a_order_detail { get; set; }
        public virtual ICollection<a_order_ext> a_order_ext { get; set; }
        public virtual ICollection<a_order_tran> a_order_tran { get; set; }
        public virtual ICollection<a_picking> a_picking { get; set; }
        public virtual a_sub_warehouse a_sub_warehouse { get; set; }
        public virtual a_sub_warehouse a_sub_warehouse1 { get; set; }
        public virtual a_user a_user { get; set; }
        public virtual a_user a_user1 { get; set; }
        public virtual a_user a_user2 { get; set; }
        public virtual a_user a_user3 { get; set; }
        public virtual a_user a_user4 { get; set; }
        public virtual a_user a_user5 { get; set; }
        public virtual a_user a_user6 { get; set; }
        public virtual a_user a_user7 { get; set; }
        public virtual a_user a_user8 { get; set; }
        public virtual a_user a_user9 { get; set; }
        public virtual a_user a_user10 { get; set; }
        public virtual a_warehouse a_warehouse { get; set; }
        public virtual a_warehouse a_warehouse1 { get; set; }
    }
}
