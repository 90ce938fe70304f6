/*
 * Plain lookup record for an adjustment type, which j_adjustment refers to through
 * AdjustmentTypeId, setting an approval level count, direction and whether attachments or images
 * are compulsory.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace Cyrivel.Sync.Model
{
    public class j_adjustment_type
    {
        public j_adjustment_type()
        {
        }

        public int AdjustmentTypeId { get; set; }
        public string Code { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// A plain int, unlike the nullable approval levels on j_adjustment, so it defaults to zero
        /// when unset.
        /// </summary>
        public int ApprovalLevel { get; set; }
        public bool IsAdjustIn { get; set; }
        public bool IsActive { get; set; }
        public int CreatedBy { get; set; }
        public System.DateTime CreatedDate { get; set; }
        public Nullable<int> UpdatedBy { get; set; }
        public Nullable<System.DateTime> UpdatedDate { get; set; }
        public Nullable<int> DeactivatedBy { get; set; }
        public Nullable<System.DateTime> DeactivatedDate { get; set; }
        public bool AttachmentCompulsory { get; set; }
        public bool ImageCompulsory { get; set; }
    }
}
