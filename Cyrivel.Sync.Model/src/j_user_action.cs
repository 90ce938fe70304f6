/*
 * Plain record granting one action id to one user group, with an active flag and created and
 * updated pairs; having no deactivation fields, IsActive is its only on-off state.
 */
using System;

namespace Cyrivel.Sync.Model
{
    /// <summary>
    /// Gives one action to a user group.
    /// </summary>
    public class j_user_action
    {
        public j_user_action()
        {
        }

        public int UserActionId { get; set; }
        public int UserGroupId { get; set; }
        public int ActionId { get; set; }
        public bool IsActive { get; set; }
        public int CreatedBy { get; set; }
        public System.DateTime CreatedDate { get; set; }
        public Nullable<int> UpdatedBy { get; set; }
        public Nullable<System.DateTime> UpdatedDate { get; set; }
    }
}
