using System;

namespace Cyrivel.Sync.Model
{
    /// <summary>
    /// Vendor of a company, with the key of the matching record in the other system.
    /// </summary>
    public class j_vendor
    {
        public j_vendor()
        {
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
        public Nullable<long> IntegrationKey { get; set; }
    }
}
