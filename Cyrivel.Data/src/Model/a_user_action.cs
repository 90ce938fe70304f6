/*
 * Links a user group to an action through their ids. It carries an active flag and create and
 * update audit fields, with virtual references to the related action, the group and two user
 * records.
 */
namespace Cyrivel.Data.Model
{
    using System;
    
    public partial class a_user_action
    {
        public int UserActionId { get; set; }
        public int UserGroupId { get; set; }
        public int ActionId { get; set; }
        public bool IsActive { get; set; }
        public int CreatedBy { get; set; }
        public System.DateTime CreatedDate { get; set; }
        public Nullable<int> UpdatedBy { get; set; }
        public Nullable<System.DateTime> UpdatedDate { get; set; }
    
        public virtual a_action a_action { get; set; }
        public virtual a_user a_user { get; set; }
        public virtual a_user a_user1 { get; set; }
        public virtual a_user_group a_user_group { get; set; }
    }
}
