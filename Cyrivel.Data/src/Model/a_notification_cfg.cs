/*
 * Describes a notification configuration that can be marked as a template with a code and
 * description. It carries three independent switches for web, HHT and email delivery. It points to
 * at most one recipient through the nullable NotificationRecipientId and holds collections of
 * detail rows and recipient groups.
 */
namespace Cyrivel.Data.Model
{
    using System;
    using System.Collections.Generic;
    
    public class a_notification_cfg
    {
        /// <summary>
        /// Both sets start empty. Neither a_notification_cfg_dtl nor a_notification_recipient_group
        /// overrides Equals, so two separate objects with the same id are both kept, while adding
        /// one object twice keeps one entry.
        /// </summary>
        public a_notification_cfg()
        {
            this.a_notification_cfg_dtl = new HashSet<a_notification_cfg_dtl>();
            this.a_notification_recipient_group = new HashSet<a_notification_recipient_group>();
        }
    
        public int NotificationCfgId { get; set; }
        public Nullable<int> NotificationRecipientId { get; set; }
        public bool IsTemplate { get; set; }
        public string TemplateCode { get; set; }
        public string TemplateDescription { get; set; }
        public bool EnableWebNotification { get; set; }
        public bool EnableHHTNotification { get; set; }
        public bool EnableEmailNotification { get; set; }
        public int CreatedBy { get; set; }
        public System.DateTime CreatedDate { get; set; }
        public Nullable<int> UpdatedBy { get; set; }
        public Nullable<System.DateTime> UpdatedDate { get; set; }
    
        public virtual ICollection<a_notification_cfg_dtl> a_notification_cfg_dtl { get; set; }
        public virtual ICollection<a_notification_recipient_group> a_notification_recipient_group { get; set; }
        public virtual a_notification_recipient a_notification_recipient { get; set; }
        public virtual a_user a_user { get; set; }
        public virtual a_user a_user1 { get; set; }
    }
}
