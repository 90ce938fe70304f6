/*
 * Plain data record for one serial checked under a QC order, with an IsPass flag, a free-text
 * Reason, an optional QcReasonId and two decimal quantities.
 */
using System;

namespace Cyrivel.Sync.Model
{
    public class j_qc_order_serial
    {

        public j_qc_order_serial()
        {
        }

        public int QcOrderSerialId { get; set; }

        public int QcOrderId { get; set; }
        public long ItemSerialId { get; set; }
        public int? ItemMasterId { get; set; }

        public bool IsPass { get; set; }
        public string Reason { get; set; }


        public bool IsActive { get; set; }

        public int CreatedBy { get; set; }
        public DateTime CreatedDate { get; set; }
        public int? DeactivatedBy { get; set; }
        public DateTime? DeactivatedDate { get; set; }
        public int? QcReasonId { get; set; }

        /// <summary>
        /// QcQty and QcNgQty are independent; no rule here keeps QcNgQty within QcQty.
        /// </summary>
        public decimal QcQty { get; set; }
        public decimal QcNgQty { get; set; }
    }
}
