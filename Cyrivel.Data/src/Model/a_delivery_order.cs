/*
 * Represents one delivery order raised against an a_order (OrderId), with its reference number,
 * transfer and overseas flags, an optional vehicle, container and seal numbers, and a run of
 * status flags, most paired with who-and-when fields. Its lines live in a_delivery_order_detail
 * and its custom values in a_delivery_order_ext. Discrepancies, invalid scans, order transactions,
 * pickings and extra vehicle links refer back to it through further collections. Signature and
 * proof images are held as raw bytes on the row itself. The constructor starts every collection
 * empty so that a new order can be built up before it is saved.
 */
using System;
using System.Collections.Generic;

namespace Cyrivel.Data.Model
{
    public partial class a_delivery_order
    {
        /// <summary>
        /// Gives each of the seven collections an empty set, so callers can add lines, pickings or
        /// vehicles to a new order without a null check.
        /// </summary>
        public a_delivery_order()
        {
            this.a_delivery_order_detail = new HashSet<a_delivery_order_detail>();
            this.a_delivery_order_ext = new HashSet<a_delivery_order_ext>();
            this.a_discrepancy = new HashSet<a_discrepancy>();
            this.a_invalid_scan = new HashSet<a_invalid_scan>();
            this.a_order_tran = new HashSet<a_order_tran>();
            this.a_picking = new HashSet<a_picking>();
            this.a_delivery_order_vehicle = new HashSet<a_delivery_order_vehicle>();
        }
    
        /// <summary>
        /// Key of type long; detail, ext, discrepancy and vehicle-link rows carry it as their
        /// DeliveryOrderId.
        /// </summary>
        public long DeliveryOrderId { get; set; }
        public long OrderId { get; set; }
        public string DeliveryRefNo { get; set; }
        public bool IsTransfer { get; set; }
        public bool IsOverseaShipment { get; set; }
        /// <summary>
        /// A single optional vehicle; extra vehicles are linked through the
        /// a_delivery_order_vehicle collection, so the two are separate sources and both need
        /// reading to list every vehicle.
        /// </summary>
        public Nullable<int> VehicleId { get; set; }
        public string ContainerNo { get; set; }
        public string SealNo { get; set; }
        public string Reason { get; set; }
        /// <summary>
        /// The status flags are independent bools; nothing in this class stops combinations such as
        /// IsClosed and IsCancelled both being true, so callers keep them consistent.
        /// </summary>
        public bool IsActive { get; set; }
        public bool IsIssued { get; set; }
        public bool IsReceived { get; set; }
        public bool IsPutaway { get; set; }
        public bool IsLoan { get; set; }
        public bool IsReturn { get; set; }
        public bool IsClosed { get; set; }
        public bool IsCancelled { get; set; }
        public int CreatedBy { get; set; }
        public System.DateTime CreatedDate { get; set; }
        public Nullable<int> IssuedBy { get; set; }
        public Nullable<System.DateTime> IssuedDate { get; set; }
        public Nullable<int> ReceivedBy { get; set; }
        public Nullable<System.DateTime> ReceivedDate { get; set; }
        /// <summary>
        /// PutawayDate, LoanDate and ReturnDate have no matching ...By field here, unlike issued,
        /// received, closed and cancelled.
        /// </summary>
        public Nullable<System.DateTime> PutawayDate { get; set; }
        public Nullable<System.DateTime> LoanDate { get; set; }
        public Nullable<System.DateTime> ReturnDate { get; set; }
        public Nullable<int> ClosedBy { get; set; }
        public Nullable<System.DateTime> ClosedDate { get; set; }
        public Nullable<int> CancelledBy { get; set; }
        public Nullable<System.DateTime> CancelledDate { get; set; }
        /// <summary>
        /// Sync state: SyncCount is a nullable int, so an increment written as SyncCount + 1 stays
        /// null while the count is null; start it at 0 or treat null as 0.
        /// </summary>
        public bool IsSynced { get; set; }
        public Nullable<int> SyncedBy { get; set; }
        public Nullable<System.DateTime> SyncedDate { get; set; }
        public Nullable<int> SyncCount { get; set; }
        public Nullable<System.DateTime> SyncUpdatedDate { get; set; }
        /// <summary>
        /// Post state works the same way; PostedCount is nullable too, and PostedDate and
        /// LastPostedDate are kept as two separate dates.
        /// </summary>
        public bool IsPosted { get; set; }
        public Nullable<int> PostedBy { get; set; }
        public Nullable<System.DateTime> PostedDate { get; set; }
        public Nullable<int> PostedCount { get; set; }
        public Nullable<System.DateTime> LastPostedDate { get; set; }
        public bool IsDelivered { get; set; }
        public Nullable<int> DeliveredBy { get; set; }
        public Nullable<System.DateTime> DeliveredDate { get; set; }
        /// <summary>
        /// Both images are byte arrays stored on the row and can be null when none has been
        /// captured.
        /// </summary>
        public byte[] Signature { get; set; }
        public byte[] Proof { get; set; }
    
        public virtual ICollection<a_delivery_order_detail> a_delivery_order_detail { get; set; }
        public virtual ICollection<a_delivery_order_ext> a_delivery_order_ext { get; set; }
        public virtual ICollection<a_discrepancy> a_discrepancy { get; set; }
        public virtual ICollection<a_invalid_scan> a_invalid_scan { get; set; }
        public virtual ICollection<a_order_tran> a_order_tran { get; set; }
        public virtual ICollection<a_picking> a_picking { get; set; }
        public virtual ICollection<a_delivery_order_vehicle> a_delivery_order_vehicle { get; set; }
        public virtual a_order a_order { get; set; }
        /// <summary>
        /// Eight user references sit beside eight ...By ids (CreatedBy, IssuedBy, ReceivedBy,
        /// ClosedBy, CancelledBy, SyncedBy, PostedBy, DeliveredBy); their names do not say which id
        /// each one follows.
        /// </summary>
        public virtual a_user a_user { get; set; }
        public virtual a_user a_user1 { get; set; }
        public virtual a_user a_user2 { get; set; }
        public virtual a_user a_user3 { get; set; }
        public virtual a_user a_user4 { get; set; }
        public virtual a_user a_user5 { get; set; }
        public virtual a_user a_user6 { get; set; }
        public virtual a_user a_user7 { get; set; }
        public virtual a_vehicle a_vehicle { get; set; }
    }
}
