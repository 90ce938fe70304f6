/*
 * Plain data record for one picking, with settable properties and an empty constructor but no
 * logic, checks or defaults beyond C#'s own (0, false, null, DateTime.MinValue). Each bool status
 * flag sits beside a nullable user id and date, and nothing keeps a flag and its pair in step, so
 * callers must set both.
 */
using System;

namespace Cyrivel.Sync.Model
{
    public class j_picking
    {

        public j_picking()
        {
        }

        public long PickingId { get; set; }
        public int WarehouseId { get; set; }
        public long OrderId { get; set; }
        public string DocType { get; set; }
        public string RefNo { get; set; }
        public string Remark { get; set; }
        /// <summary>
        /// Nullable, so a picking with no delivery order link holds null rather than 0.
        /// </summary>
        public long? DeliveryOrderId { get; set; }
        public bool IsActive { get; set; }
        public bool IsPicked { get; set; }
        public bool IsIssuedDO { get; set; }
        public bool IsIssued { get; set; }
        public bool IsClosed { get; set; }
        public bool IsCancelled { get; set; }
        public int CreatedBy { get; set; }
        public DateTime CreatedDate { get; set; }
        public int? UpdatedBy { get; set; }
        public DateTime? UpdatedDate { get; set; }
        public int? PickedBy { get; set; }
        public DateTime? PickedDate { get; set; }
        public int? IssuedDOBy { get; set; }
        public DateTime? IssuedDODate { get; set; }
        public int? IssuedBy { get; set; }
        public DateTime? IssuedDate { get; set; }
        public int? ClosedBy { get; set; }
        public DateTime? ClosedDate { get; set; }
        public int? CancelledBy { get; set; }
        public DateTime? CancelledDate { get; set; }

        /// <summary>
        /// IsSynced and IsPosted each have their own group of by, date, count and last-date fields;
        /// the counts are nullable ints, so null and 0 are separate values to any reader.
        /// </summary>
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
