using System;

namespace Cyrivel.Sync.Model
{
    /// <summary>
    /// Marks a user as system administrator of a company.
    /// </summary>
    public class j_system_admin
    {
        public j_system_admin()
        {
        }

        public int SystemAdminId { get; set; }
        public int CompanyId { get; set; }
        public int UserId { get; set; }
        public int CreatedBy { get; set; }
        public System.DateTime CreatedDate { get; set; }
    }
}
