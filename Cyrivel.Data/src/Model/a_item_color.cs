/*
 * Defines a company's item color by code and description, with active state and audit user ids and
 * times, and lists the a_item_master rows that use that color.
 */
using System;
using System.Collections.Generic;

namespace Cyrivel.Data.Model
{
    public class a_item_color
    {
        public a_item_color()
        {
            // The collection starts empty, so item masters can be attached without a null check;
            // the three a_user references pair with the three user-id columns in count only.
            this.a_item_master = new HashSet<a_item_master>();
        }

        public int ItemColorId { get; set; }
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
        public virtual ICollection<a_item_master> a_item_master { get; set; }
        public virtual a_user a_user { get; set; }
        public virtual a_user a_user1 { get; set; }
        public virtual a_user a_user2 { get; set; }
    }
}
