/*
 * Plain record for a delivery order tied to an order by OrderId, with transport details, lifecycle
 * flags and their who/when fields, sync and post bookkeeping, delivery confirmation and two raw
 * byte arrays.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace Cyrivel.Sync.Model
{
    public class j_delivery_order
    {
        public j_delivery_order()
        {
        }

        public long DeliveryOrderId { get; set; }
        public long OrderId { get; set; }
        public string DeliveryRefNo { get; set; }
        /// <summary>
        /// Lifecycle flags are independent bools; this class does not enforce an order such as
        /// issued before received, nor that each flag has its matching date.
        /// </summary>
        public bool IsTransfer { get; set; }
        public bool IsOverseaShipment { get; set; }
        public Nullable<int> VehicleId { get; set; }
        public string ContainerNo { get; set; }
        public string SealNo { get; set; }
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
        /// Putaway, loan and return dates have no matching By field, unlike issued, received,
        /// closed and cancelled.
        /// </summary>
        public Nullable<System.DateTime> PutawayDate { get; set; }
        public Nullable<System.DateTime> LoanDate { get; set; }
        public Nullable<System.DateTime> ReturnDate { get; set; }
        public Nullable<int> ClosedBy { get; set; }
        public Nullable<System.DateTime> ClosedDate { get; set; }
        public Nullable<int> CancelledBy { get; set; }
        public Nullable<System.DateTime> CancelledDate { get; set; }

        /// <summary>
        /// Sync fields here are named SyncCount and SyncUpdatedDate rather than SyncedCount and
        /// LastSyncedDate as on the adjustment records, so mapping code cannot rely on one naming
        /// across types.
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
        public bool IsDelivered { get; set; }
        public Nullable<int> DeliveredBy { get; set; }
        public Nullable<System.DateTime> DeliveredDate { get; set; }
        /// <summary>
        /// Signature and Proof are raw byte arrays that default to null; this class fixes no format
        /// for them.
        /// </summary>
        public byte[] Signature { get; set; }
        public byte[] Proof { get; set; }
    }
}
