/*
 * Plain header row for a write-off in one WarehouseId, with RefNo and remark text. It carries
 * separate flags and who/when pairs for approval, rejection, cancellation and posting. The flags
 * are independent bools and the pairs independent nullables; no code here keeps them consistent or
 * orders the steps.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Cyrivel.Sync.Model
{
    public class j_write_off
    {
        /// <summary>
        /// Empty constructor; every flag starts false and every nullable audit field starts null.
        /// </summary>
        public j_write_off()
        {
        }

        public int WriteOffId { get; set; }

        public int WarehouseId { get; set; }

        public string RefNo { get; set; }

        public string Remark { get; set; }

        public bool IsActive { get; set; }

        public bool IsCancelled { get; set; }

        public bool IsApproved { get; set; }

        public bool IsRejected { get; set; }

        public string RejectedRemark { get; set; }

        public int CreatedBy { get; set; }

        public DateTime CreatedDate { get; set; }

        public int? UpdatedBy { get; set; }

        public DateTime? UpdatedDate { get; set; }

        public int? ApprovedBy { get; set; }

        public DateTime? ApprovedDate { get; set; }

        public int? RejectedBy { get; set; }

        public DateTime? RejectedDate { get; set; }

        public int? CancelledBy { get; set; }

        public DateTime? CancelledDate { get; set; }

        public bool IsPosted { get; set; }

        public int? PostedBy { get; set; }

        public DateTime? PostedDate { get; set; }
    }
}
