/*
 * Header record for a discrepancy against a delivery order, with an int id, the long
 * DeliveryOrderId, and company and warehouse ids. Status is kept as four independent booleans
 * (received, putaway, closed, cancelled), each with its own by and date pair, beside the active
 * flag and the created and updated fields.
 */
using System;

namespace Cyrivel.Sync.Model
{
    public class j_discrepancy
    {
        public j_discrepancy() { }
        public int DiscrepancyId { get; set; }
        public int CompanyId { get; set; }
        public int WarehouseId { get; set; }
        public long DeliveryOrderId { get; set; }
        public string DiscrepancyRefNo { get; set; }
        public string TranType { get; set; }
        public string Remark { get; set; }
        public bool IsActive { get; set; }
        public bool IsReceived { get; set; }
        public bool IsPutaway { get; set; }
        public bool IsClosed { get; set; }
        public bool IsCancelled { get; set; }
        public int CreatedBy { get; set; }
        /// <summary>
        /// CreatedDate is a non-nullable DateTime, so an instance where it was never set reads
        /// DateTime.MinValue rather than null.
        /// </summary>
        public DateTime CreatedDate { get; set; }
        public int? UpdatedBy { get; set; }
        public DateTime? UpdatedDate { get; set; }
        public int? ReceivedBy { get; set; }
        public DateTime? ReceivedDate { get; set; }
        public int? PutawayBy { get; set; }
        public DateTime? PutawayDate { get; set; }
        public int? ClosedBy { get; set; }
        public DateTime? ClosedDate { get; set; }
        public int? CancelledBy { get; set; }
        public DateTime? CancelledDate { get; set; }
    }
}
