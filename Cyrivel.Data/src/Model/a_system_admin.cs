/*
 * Marks a user as a system admin of a company by pairing CompanyId with UserId, with creator and
 * date; this class ties neither a_user reference to a specific id.
 */
namespace Cyrivel.Data.Model
{
    using System;
    
    public partial class a_system_admin
    {
        public int SystemAdminId { get; set; }
        public int CompanyId { get; set; }
        public int UserId { get; set; }
        public int CreatedBy { get; set; }
        public System.DateTime CreatedDate { get; set; }
    
        public virtual a_company a_company { get; set; }
        public virtual a_user a_user { get; set; }
        public virtual a_user a_user1 { get; set; }
    }
}
