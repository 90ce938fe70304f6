/*
 * Links one delivery order serial, by its long DeliveryOrderSerialId, to a discrepancy line. It
 * carries a decimal quantity, an optional int Package, received and putaway flags, and by and date
 * fields for each step.
 */
using System;

namespace Cyrivel.Sync.Model
{
    public class j_discrepancy_serial
    {
        public j_discrepancy_serial() { }
        public int DiscrepancySerialId { get; set; }
        public int DiscrepancyDetailId { get; set; }
        public long DeliveryOrderSerialId { get; set; }
        /// <summary>
        /// Qty is a non-nullable decimal, so an instance built without it reads 0.
        /// </summary>
        public decimal Qty { get; set; }
        public int? Package { get; set; }
        public bool IsActive { get; set; }
        public bool IsReceived { get; set; }
        public bool IsPutaway { get; set; }
        public int CreatedBy { get; set; }
        public DateTime CreatedDate { get; set; }
        public int? ReceivedBy { get; set; }
        public DateTime? ReceivedDate { get; set; }
        public int? PutawayBy { get; set; }
        public DateTime? PutawayDate { get; set; }
        public int? DeactivatedBy { get; set; }
        public DateTime? DeactivatedDate { get; set; }
    }
}
