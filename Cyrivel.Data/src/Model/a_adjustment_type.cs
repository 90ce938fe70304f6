/*
 * Defines an adjustment type that adjustments point to by AdjustmentTypeId. It gives a code and
 * description, the number of approval levels, a direction flag, and whether an attachment or image
 * is compulsory.
 */
namespace Cyrivel.Data.Model
{
    using System;

    public class a_adjustment_type
    {
        /// <summary>
        /// The adjustment collection starts empty so adjustments can be added without a null check.
        /// </summary>
        public a_adjustment_type()
        {
            this.a_adjustment = new System.Collections.Generic.HashSet<a_adjustment>();
        }
        public int AdjustmentTypeId { get; set; }
        public string Code { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// ApprovalLevel is a required int, while a_adjustment.TotalApprovalLevel is nullable;
        /// nothing here copies one into the other.
        /// </summary>
        public int ApprovalLevel { get; set; }
        public bool IsAdjustIn { get; set; }
        public bool AttachmentCompulsory { get; set; }
        public bool ImageCompulsory { get; set; }
        public bool IsActive { get; set; }
        public int CreatedBy { get; set; }
        public System.DateTime CreatedDate { get; set; }
        public Nullable<int> UpdatedBy { get; set; }
        public Nullable<System.DateTime> UpdatedDate { get; set; }
        public Nullable<int> DeactivatedBy { get; set; }
        public Nullable<System.DateTime> DeactivatedDate { get; set; }
        /// <summary>
        /// IntegrationKey is an optional long, so null is allowed.
        /// </summary>
        public Nullable<long> IntegrationKey { get; set; }

        public virtual System.Collections.Generic.ICollection<a_adjustment> a_adjustment { get; set; }
        public virtual a_user a_user { get; set; }
        public virtual a_user a_user1 { get; set; }
        public virtual a_user a_user2 { get; set; }
    }
}
