/*
 * Holds one customer group with its code, description, active flag and audit fields, plus the
 * customers in it. It has no CompanyId, so nothing in the class limits a group to one company.
 */
using System;
using System.Collections.Generic;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Model
{
    public class a_customer_group
    {
        /// <summary>
        /// The a_customer set starts empty, so customers can be added to a new group without a null
        /// check.
        /// </summary>
        public a_customer_group()
        {
            this.a_customer = new HashSet<a_customer>();
        }
    
        public int CustomerGroupId { get; set; }
        public string Code { get; set; }
        public string Description { get; set; }
        public bool IsActive { get; set; }
        public int CreatedBy { get; set; }
        public System.DateTime CreatedDate { get; set; }
        public Nullable<int> UpdatedBy { get; set; }
        public Nullable<System.DateTime> UpdatedDate { get; set; }
        public Nullable<int> DeactivatedBy { get; set; }
        public Nullable<System.DateTime> DeactivatedDate { get; set; }
    
        public virtual ICollection<a_customer> a_customer { get; set; }
        public virtual a_user a_user { get; set; }
        public virtual a_user a_user1 { get; set; }
        public virtual a_user a_user2 { get; set; }
    }
}
