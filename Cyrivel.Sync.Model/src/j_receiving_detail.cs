/*
 * Plain data record for one receiving line, holding item, unit, price and cost values, five
 * progress quantities, batch and carton text, audit fields, and the same sync and post tracking
 * group as the picking records. It has no logic, so the quantities are not kept consistent with
 * Qty or with each other.
 */
using System;

namespace Cyrivel.Sync.Model
{
    public class j_receiving_detail
    {

        public j_receiving_detail()
        {
        }

        public long ReceivingDetailId { get; set; }
        public long ReceivingId { get; set; }
        /// <summary>
        /// Nullable link by id to another receiving detail; null when there is none.
        /// </summary>
        public long? RefReceivingDetailId { get; set; }
        /// <summary>
        /// Plain int, with no check for uniqueness or order within a ReceivingId.
        /// </summary>
        public int LineNo { get; set; }
        public int ItemMasterId { get; set; }
        public int? ItemUomId { get; set; }
        public decimal UnitPrice { get; set; }
        public decimal Qty { get; set; }
        /// <summary>
        /// UnitCost2 and UnitCost3 are separate decimals, with no rule tying them to UnitCost.
        /// </summary>
        public decimal UnitCost { get; set; }
        public decimal UnitCost2 { get; set; }
        public decimal UnitCost3 { get; set; }

        public decimal GeneratedQty { get; set; }
        public decimal ReceivedQty { get; set; }
        public decimal PutawayQty { get; set; }
        public decimal DiscrepancyQty { get; set; }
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
        public string CtnNumber { get; set; }

        public string SupplierRefNo { get; set; }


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
