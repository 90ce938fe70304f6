/*
 * One line of a discrepancy, tying the int DiscrepancyId to a long DeliveryOrderDetailId and
 * holding the discrepancy quantity alongside received and putaway quantities.
 */
using System;

namespace Cyrivel.Sync.Model
{
    public class j_discrepancy_detail
    {
        public j_discrepancy_detail() { }
        public int DiscrepancyDetailId { get; set; }
        public int DiscrepancyId { get; set; }
        public long DeliveryOrderDetailId { get; set; }
        public decimal DiscrepancyQty { get; set; }
        public decimal ReceivedQty { get; set; }
        public decimal PutawayQty { get; set; }
        public string Remark { get; set; }
        public bool IsActive { get; set; }
        public int CreatedBy { get; set; }
        public DateTime CreatedDate { get; set; }
        public int? UpdatedBy { get; set; }
        public DateTime? UpdatedDate { get; set; }
        /// <summary>
        /// The class sets nothing itself, so IsActive and these two deactivation fields change only
        /// as callers assign them.
        /// </summary>
        public int? DeactivatedBy { get; set; }
        public DateTime? DeactivatedDate { get; set; }
    }
}
