/*
 * Plain data record for one QC order in a warehouse, optionally linked to a receiving through the
 * nullable ReceivingId. Its completed, approved and cancelled flags are separate bools, each with
 * a nullable by and date pair, so any combination of them can be stored.
 */
using System;

namespace Cyrivel.Sync.Model
{
    public class j_qc_order
    {

        public j_qc_order()
        {
        }

        public int QcOrderId { get; set; }
        public int WarehouseId { get; set; }
        public long? ReceivingId { get; set; }
        public string RefNo { get; set; }

        public string Remark { get; set; }
        public bool IsActive { get; set; }
        public bool IsCompleted { get; set; }
        public bool IsApproved { get; set; }
        public bool IsCancelled { get; set; }

        public int CreatedBy { get; set; }
        public DateTime CreatedDate { get; set; }
        public int? CompletedBy { get; set; }
        public DateTime? CompletedDate { get; set; }
        public int? ApprovedBy { get; set; }
        public DateTime? ApprovedDate { get; set; }
        public int? CancelledBy { get; set; }
        public DateTime? CancelledDate { get; set; }
    }
}
