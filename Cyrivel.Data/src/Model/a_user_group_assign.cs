/*
 * Records that a user belongs to a user group, with who created the link and when. It has virtual
 * references to two user records and the group.
 */
namespace Cyrivel.Data.Model
{
    using System;
    
    public partial class a_user_group_assign
    {
        public int UserGroupAssignId { get; set; }
        public int UserId { get; set; }
        public int UserGroupId { get; set; }
        public int CreatedBy { get; set; }
        public System.DateTime CreatedDate { get; set; }
    
        public virtual a_user a_user { get; set; }
        public virtual a_user a_user1 { get; set; }
        public virtual a_user_group a_user_group { get; set; }
    }
}
