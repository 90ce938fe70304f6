/*
 * Describes a company's grower by code and description, with active state and creator, updater and
 * deactivator ids and times. It also holds the a_area_group rows tied to it.
 */
using System;
using System.Collections.Generic;

namespace Cyrivel.Data.Model
{
    public class a_grower
    {
        public a_grower()
        {
            // The a_area_group collection starts empty, so area groups can be added without first
            // assigning a set; the three a_user references pair with the three user-id columns in
            // count only.
            this.a_area_group = new HashSet<a_area_group>();
        }

        public int GrowerId { get; set; }
        public int CompanyId { get; set; }
        public string Code { get; set; }
        public string Description { get; set; }
        public bool IsActive { get; set; }
        public int CreatedBy { get; set; }
        public System.DateTime CreatedDate { get; set; }
        public Nullable<int> UpdatedBy { get; set; }
        public Nullable<System.DateTime> UpdatedDate { get; set; }
        public Nullable<int> DeactivatedBy { get; set; }
        public Nullable<System.DateTime> DeactivatedDate { get; set; }
        public virtual ICollection<a_area_group> a_area_group { get; set; }
        public virtual a_company a_company { get; set; }
        public virtual a_user a_user { get; set; }
        public virtual a_user a_user1 { get; set; }
        public virtual a_user a_user2 { get; set; }
    }
}
