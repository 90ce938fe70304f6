using System;

namespace Cyrivel.Sync.Model
{
    /// <summary>
    /// User group of a company; PriceAccess is set on the group, so every member shares it.
    /// </summary>
    public class j_user_group
    {
        public j_user_group()
        {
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
        public Nullable<int> DeactivatedBy { get; set; }
        public Nullable<System.DateTime> DeactivatedDate { get; set; }
    }
}
