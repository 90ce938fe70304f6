/*
 * Plain data record for one picking line, with settable properties, an empty constructor and no
 * checks. PickingId shares its name and type with j_picking.PickingId. The five decimal quantities
 * are independent, so nothing here keeps PickedQty, IssuedDOQty, IssuedQty or PostedQty within
 * Qty.
 */
using System;

namespace Cyrivel.Sync.Model
{
    public class j_picking_detail
    {

        public j_picking_detail()
        {
        }


        public long PickingDetailId { get; set; }
        public long PickingId { get; set; }
        public long OrderDetailId { get; set; }
        /// <summary>
        /// Nullable int, unlike the long ids around it; null when no value is set.
        /// </summary>
        public int? RegradedItemMasterId { get; set; }
        public decimal Qty { get; set; }
        public decimal PickedQty { get; set; }
        public decimal IssuedDOQty { get; set; }
        public decimal IssuedQty { get; set; }
        public decimal PostedQty { get; set; }
        public string Batch { get; set; }
        public string Remark { get; set; }
        public bool IsActive { get; set; }
        public int CreatedBy { get; set; }
        public DateTime CreatedDate { get; set; }
        public int? UpdatedBy { get; set; }
        public DateTime? UpdatedDate { get; set; }
        public int? DeactivatedBy { get; set; }
        public DateTime? DeactivatedDate { get; set; }

        /// <summary>
        /// The sync and post tracking fields mirror the group on j_picking, field for field.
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
