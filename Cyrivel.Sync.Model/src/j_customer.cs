using System;

namespace Cyrivel.Sync.Model
{
    /// <summary>
    /// Customer of a company in a customer group, with its address and the key of the
    /// matching record in the other system.
    /// </summary>
    public class j_customer
    {
        public j_customer()
        {
        }

        public int CustomerId { get; set; }
        public int CompanyId { get; set; }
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
        public string AddressLine1 { get; set; }
        public string AddressLine2 { get; set; }
        public string AddressLine3 { get; set; }
        public Nullable<long> IntegrationKey { get; set; }
        public string InstanceEndpoint { get; set; }
        public string InstanceUser { get; set; }
        public string InstancePassword { get; set; }
    }
}
