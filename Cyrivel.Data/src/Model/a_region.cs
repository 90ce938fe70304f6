/*
 * Describes a region of a company within a country, with a code, description and coordinates, and
 * collects its custom-field values and its warehouses. The constructor creates both collections
 * empty. The audit columns follow the same created, updated and deactivated pattern used by the
 * other entities here.
 */
namespace Cyrivel.Data.Model
{
    using System;
    using System.Collections.Generic;
    
    public class a_region
    {
        public a_region()
        {
            this.a_region_ext = new HashSet<a_region_ext>();
            this.a_warehouse = new HashSet<a_warehouse>();
        }
    
        public int RegionId { get; set; }
        public int CompanyId { get; set; }
        public int CountryId { get; set; }
        public string Code { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// Longitude and Latitude are decimal with no range check in this class, so a value such as
        /// 200 is stored as given.
        /// </summary>
        public decimal Longitude { get; set; }
        public decimal Latitude { get; set; }
        public bool IsActive { get; set; }
        public int CreatedBy { get; set; }
        public System.DateTime CreatedDate { get; set; }
        public Nullable<int> UpdatedBy { get; set; }
        public Nullable<System.DateTime> UpdatedDate { get; set; }
        public Nullable<int> DeactivatedBy { get; set; }
        public Nullable<System.DateTime> DeactivatedDate { get; set; }
    
        public virtual a_company a_company { get; set; }
        public virtual a_country a_country { get; set; }
        public virtual ICollection<a_region_ext> a_region_ext { get; set; }
        public virtual ICollection<a_warehouse> a_warehouse { get; set; }
        public virtual a_user a_user { get; set; }
        public virtual a_user a_user1 { get; set; }
        public virtual a_user a_user2 { get; set; }
    }
}
