/*
 * Groups recipients under a code and description and links the group to a configuration through
 * NotificationCfgId. That id is a non-nullable int, so a group with no configuration assigned
 * carries 0 rather than null. The a_notification_recipient collection starts empty and collects
 * the recipients placed in the group.
 */
namespace Cyrivel.Data.Model
{
    using System;
    using System.Collections.Generic;
    
    public class a_notification_recipient_group
    {
        public a_notification_recipient_group()
        {
            this.a_notification_recipient = new HashSet<a_notification_recipient>();
        }
    
        public int NotificationRecipientGroupId { get; set; }
        public string Code { get; set; }
        public string Description { get; set; }
        public int NotificationCfgId { get; set; }
        public int CreatedBy { get; set; }
        public System.DateTime CreatedDate { get; set; }
        public Nullable<int> UpdatedBy { get; set; }
        public Nullable<System.DateTime> UpdatedDate { get; set; }
    
        public virtual a_notification_cfg a_notification_cfg { get; set; }
        public virtual ICollection<a_notification_recipient> a_notification_recipient { get; set; }
        public virtual a_user a_user { get; set; }
        public virtual a_user a_user1 { get; set; }
    }
}
