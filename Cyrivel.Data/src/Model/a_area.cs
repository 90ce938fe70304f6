/*
 * Defines an area that belongs to an area group through the required AreaGroupId. It has a code, a
 * description, an active flag and create, update and deactivate audit fields. Receivings link to
 * it through the a_receiving collection.
 */
namespace Cyrivel.Data.Model
{
    using System;

    public class a_area
    {
        /// <summary>
        /// The receiving collection starts empty so receivings can be added without a null check.
        /// </summary>
        public a_area()
        {
            this.a_receiving = new System.Collections.Generic.HashSet<a_receiving>();
        }
        public int AreaId { get; set; }
        /// <summary>
        /// Required, so every area has a group.
        /// </summary>
        public int AreaGroupId { get; set; }
        public string Code { get; set; }
        public string Description { get; set; }
        public bool IsActive { get; set; }
        public int CreatedBy { get; set; }
        public System.DateTime CreatedDate { get; set; }
        public Nullable<int> UpdatedBy { get; set; }
        public Nullable<System.DateTime> UpdatedDate { get; set; }
        public Nullable<int> DeactivatedBy { get; set; }
        public Nullable<System.DateTime> DeactivatedDate { get; set; }

        public virtual System.Collections.Generic.ICollection<a_receiving> a_receiving { get; set; }
        public virtual a_area_group a_area_group { get; set; }
        /// <summary>
        /// The suffixes on these three a_user properties do not show which ...By field each one
        /// follows.
        /// </summary>
        public virtual a_user a_user { get; set; }
        public virtual a_user a_user1 { get; set; }
        public virtual a_user a_user2 { get; set; }
    }
}
