/*
 * Describes a company vendor by code and description, with active state, audit fields and an
 * optional IntegrationKey. It has references to miscellaneous records, receivings, custom-field
 * values and three user records.
 */
namespace Cyrivel.Data.Model
{
    using System;
    using System.Collections.Generic;
    
    public partial class a_vendor
    {
        /// <summary>
        /// Creates the three collections as empty HashSets, so receivings and other records can be
        /// added to a new vendor without null checks.
        /// </summary>
        public a_vendor()
        {
            this.a_misc = new HashSet<a_misc>();
            this.a_receiving = new HashSet<a_receiving>();
            this.a_vendor_ext = new HashSet<a_vendor_ext>();
        }
    
        public int VendorId { get; set; }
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
        /// <summary>
        /// IntegrationKey is a nullable long, so a vendor without one holds null rather than 0.
        /// </summary>
        public Nullable<long> IntegrationKey { get; set; }
    
        public virtual a_company a_company { get; set; }
        public virtual ICollection<a_misc> a_misc { get; set; }
        public virtual ICollection<a_receiving> a_receiving { get; set; }
        public virtual a_user a_user { get; set; }
        public virtual a_user a_user1 { get; set; }
        public virtual a_user a_user2 { get; set; }
        public virtual ICollection<a_vendor_ext> a_vendor_ext { get; set; }
    }
}
