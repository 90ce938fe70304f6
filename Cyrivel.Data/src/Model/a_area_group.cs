/*
 * Groups areas under a code and description, optionally tied to a grower through the nullable
 * GrowerId. It carries the same active flag and create, update and deactivate audit fields as
 * a_area, and it reaches its areas through the a_area collection.
 */
namespace Cyrivel.Data.Model
{
    using System;

    public class a_area_group
    {
        /// <summary>
        /// The area collection starts empty so areas can be added without a null check.
        /// </summary>
        public a_area_group()
        {
            this.a_area = new System.Collections.Generic.HashSet<a_area>();
        }
        public int AreaGroupId { get; set; }
        /// <summary>
        /// Nullable, so a group can exist without a grower.
        /// </summary>
        public Nullable<int> GrowerId { get; set; }
        public string Code { get; set; }
        public string Description { get; set; }
        public bool IsActive { get; set; }
        public int CreatedBy { get; set; }
        public System.DateTime CreatedDate { get; set; }
        public Nullable<int> UpdatedBy { get; set; }
        public Nullable<System.DateTime> UpdatedDate { get; set; }
        public Nullable<int> DeactivatedBy { get; set; }
        public Nullable<System.DateTime> DeactivatedDate { get; set; }

        public virtual System.Collections.Generic.ICollection<a_area> a_area { get; set; }
        public virtual a_grower a_grower { get; set; }
        /// <summary>
        /// The suffixes on these three a_user properties do not show which ...By field each one
        /// follows.
        /// </summary>
        public virtual a_user a_user { get; set; }
        public virtual a_user a_user1 { get; set; }
        public virtual a_user a_user2 { get; set; }
    }
}
