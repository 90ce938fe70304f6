/*
 * Plain data record for one serial on a picking line, tied by PickingDetailId and ItemSerialId. It
 * carries three unit prices, a quantity and a set of bool status flags, most with a nullable by
 * and date pair, plus the same sync and post tracking group as j_picking. There is no logic, so
 * flags and their dates are set independently.
 */
using System;

namespace Cyrivel.Sync.Model
{
    public class j_picking_serial
    {

        public j_picking_serial()
        {
        }


        public long PickingSerialId { get; set; }
        public long PickingDetailId { get; set; }
        public long ItemSerialId { get; set; }
        public decimal UnitPrice { get; set; }
        public decimal UnitPrice2 { get; set; }
        public decimal UnitPrice3 { get; set; }
        /// <summary>
        /// Nullable, unlike Qty, so a serial can have no package count while still having a
        /// quantity.
        /// </summary>
        public int? Package { get; set; }
        public decimal Qty { get; set; }

        public string Container { get; set; }
        public bool IsSpare { get; set; }
        public bool IsActive { get; set; }

        public bool IsPicked { get; set; }
        public bool IsPacked { get; set; }

        public bool IsClosed { get; set; }
        public bool IsIssuedDO { get; set; }
        public bool IsIssued { get; set; }
        /// <summary>
        /// Null until a packing id is set; nothing here ties it to IsPacked.
        /// </summary>
        public long? PackingId { get; set; }
        public int CreatedBy { get; set; }
        public DateTime CreatedDate { get; set; }
        public int? PickedBy { get; set; }
        public DateTime? PickedDate { get; set; }
        public int? PackedBy { get; set; }
        public DateTime? PackedDate { get; set; }
        public int? IssuedDOBy { get; set; }
        public DateTime? IssuedDODate { get; set; }
        public int? IssuedBy { get; set; }
        public DateTime? IssuedDate { get; set; }
        public int? DeactivatedBy { get; set; }
        public DateTime? DeactivatedDate { get; set; }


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
