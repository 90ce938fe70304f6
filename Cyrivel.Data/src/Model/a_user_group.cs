/*
 * Describes a company's user group by code and description. It has a PriceAccess flag, active
 * state and create, update and deactivate audit fields, plus references to the company, its users,
 * its action links and its assignments.
 */
namespace Cyrivel.Data.Model
{
    using System;
    using System.Collections.Generic;
    
    public partial class a_user_group
    {
        /// <summary>
        /// Starts each of the three collections as an empty HashSet, so code can add users, actions
        /// or assignments to a new group without first checking for null.
        /// </summary>
        public a_user_group()
        {
            this.a_user = new HashSet<a_user>();
            this.a_user_action = new HashSet<a_user_action>();
            this.a_user_group_assign = new HashSet<a_user_group_assign>();
        }
    
        public int UserGroupId { get; set; }
        public int CompanyId { get; set; }
        public string Code { get; set; }
        public string Description { get; set; }
        public bool PriceAccess { get; set; }
        public bool IsActive { get; set; }
        public int CreatedBy { get; set; }
        public System.DateTime CreatedDate { get; set; }
        public Nullable<int> UpdatedBy { get; set; }
        public Nullable<System.DateTime> UpdatedDate { get; set; }
        /// <summary>
        /// DeactivatedBy and DeactivatedDate are nullable and stay null until set; this class does
        /// not keep them in step with IsActive.
        /// </summary>
        public Nullable<int> DeactivatedBy { get; set; }
        public Nullable<System.DateTime> DeactivatedDate { get; set; }
    
        public virtual a_company a_company { get; set; }
        public virtual ICollection<a_user> a_user { get; set; }
        public virtual a_user a_user1 { get; set; }
        public virtual a_user a_user2 { get; set; }
        public virtual a_user a_user3 { get; set; }
        public virtual ICollection<a_user_action> a_user_action { get; set; }
        public virtual ICollection<a_user_group_assign> a_user_group_assign { get; set; }
    }
}
