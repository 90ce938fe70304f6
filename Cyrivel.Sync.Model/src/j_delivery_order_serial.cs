/*
 * Tracks one serial under a delivery order line through the long DeliveryOrderDetailId, with
 * optional links to picking and packing serials. Four stage flags (received, putaway, loan,
 * return) each pair with their own by and date fields, and sync and post tracking fields follow
 * them.
 */
using System;

namespace Cyrivel.Sync.Model
{
    public class j_delivery_order_serial
    {
        public j_delivery_order_serial() { }

        public long DeliveryOrderSerialId { get; set; }
        public long DeliveryOrderDetailId { get; set; }
        /// <summary>
        /// Both links are nullable longs, so a serial may carry neither, one or both of them.
        /// </summary>
        public long? PickingSerialId { get; set; }
        public long? PackingSerialId { get; set; }
        public bool IsReceived { get; set; }
        public int? ReceivedBy { get; set; }
        public DateTime? ReceivedDate { get; set; }
        public bool IsPutaway { get; set; }
        public int? PutawayBy { get; set; }
        public DateTime? PutawayDate { get; set; }
        public bool IsLoan { get; set; }
        public int? LoanBy { get; set; }
        public DateTime? LoanDate { get; set; }
        public bool IsReturn { get; set; }
        public int? ReturnBy { get; set; }
        public DateTime? ReturnDate { get; set; }
        public bool IsSynced { get; set; }
        public int? SyncedBy { get; set; }
        public DateTime? SyncedDate { get; set; }
        public int? SyncedCount { get; set; }
        public DateTime? LastSyncedDate { get; set; }
        public bool IsPosted { get; set; }
        public int? PostedBy { get; set; }
        public DateTime? PostedDate { get; set; }
        public int? PostedCount { get; set; }
        public DateTime? LastPostedDate { get; set; }
    }
}
