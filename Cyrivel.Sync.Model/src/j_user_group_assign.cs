using System;

namespace Cyrivel.Sync.Model
{
    /// <summary>
    /// Puts a user in a user group.
    /// </summary>
    public class j_user_group_assign
    {
        public j_user_group_assign()
        {
        }

        public int UserGroupAssignId { get; set; }
        public int UserId { get; set; }
        public int UserGroupId { get; set; }
        public int CreatedBy { get; set; }
        public System.DateTime CreatedDate { get; set; }
    }
}
