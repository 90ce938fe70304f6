/*
 * Groups entities under a company by code and description, with active state and audit user ids
 * and times. It holds the a_entity rows whose EntityGroupId points here, plus its own extension
 * values.
 */
using System;
using System.Collections.Generic;

namespace Cyrivel.Data.Model
{
    public class a_entity_group
    {
        public a_entity_group()
        {
            this.a_entity = new HashSet<a_entity>();
            // Both collections start as empty HashSets, so entities and extension rows can be
            // added right after construction.
            this.a_entity_group_ext = new HashSet<a_entity_group_ext>();
        }

        public int EntityGroupId { get; set; }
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
        public virtual a_company a_company { get; set; }
        public virtual ICollection<a_entity> a_entity { get; set; }
        public virtual ICollection<a_entity_group_ext> a_entity_group_ext { get; set; }
        public virtual a_user a_user { get; set; }
        public virtual a_user a_user1 { get; set; }
        public virtual a_user a_user2 { get; set; }
    }
}
