/*
 * Holds one country with its code, description, active flag and audit fields, plus the a_region
 * records under it. It has no CompanyId, unlike a_currency or a_condition.
 */
using System;
using System.Collections.Generic;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Model
{
    public class a_country
    {
        /// <summary>
        /// The a_region set starts empty, so regions can be attached to a new country without a
        /// null check.
        /// </summary>
        public a_country()
        {
            this.a_region = new HashSet<a_region>();
        }
    
        public int CountryId { get; set; }
        public string Code { get; set; }
        public string Description { get; set; }
        public bool IsActive { get; set; }
        public int CreatedBy { get; set; }
        public System.DateTime CreatedDate { get; set; }
        public Nullable<int> UpdatedBy { get; set; }
        public Nullable<System.DateTime> UpdatedDate { get; set; }
        public Nullable<int> DeactivatedBy { get; set; }
        public Nullable<System.DateTime> DeactivatedDate { get; set; }
    
        public virtual ICollection<a_region> a_region { get; set; }
        public virtual a_user a_user { get; set; }
        public virtual a_user a_user1 { get; set; }
        public virtual a_user a_user2 { get; set; }
    }
}
