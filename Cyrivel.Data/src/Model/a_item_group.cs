/*
 * Defines a company's item group by code and description, with active state and audit fields. It
 * links to its extension values, item masters, stock count parameters and a_item_sub_group rows.
 */
using System;
using System.Collections.Generic;

namespace Cyrivel.Data.Model
{
    public class a_item_group
    {
        public a_item_group()
        {
            this.a_item_group_ext = new HashSet<a_item_group_ext>();
            this.a_item_master = new HashSet<a_item_master>();
            this.a_stock_count_parameter = new HashSet<a_stock_count_parameter>();
            // a_item_sub_group is set up here alongside the other collections, even though its
            // property is declared apart from them at the end of the class; all four collections
            // start empty.
            this.a_item_sub_group = new HashSet<a_item_sub_group>();
        }

        public int ItemGroupId { get; set; }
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
        public virtual ICollection<a_item_group_ext> a_item_group_ext { get; set; }
        public virtual ICollection<a_item_master> a_item_master { get; set; }
        public virtual ICollection<a_stock_count_parameter> a_stock_count_parameter { get; set; }
        public virtual a_user a_user { get; set; }
        public virtual a_user a_user1 { get; set; }
        public virtual a_user a_user2 { get; set; }

        public virtual ICollection<a_item_sub_group> a_item_sub_group { get; set; }
    }
}
