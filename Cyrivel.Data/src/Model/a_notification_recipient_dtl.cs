/*
 * Lists one delivery target under a required NotificationRecipientId: an optional user through
 * UserId, plus a name and email. Each row has its own web, HHT and email switches. Deactivation is
 * recorded in DeactivatedBy and DeactivatedDate apart from IsActive, and nothing in the class
 * keeps the flag and those fields in step.
 */
namespace Cyrivel.Data.Model
{
    using System;
    
    public class a_notification_recipient_dtl
    {
        public int NotificationRecipientDtlId { get; set; }
        public int NotificationRecipientId { get; set; }
        public Nullable<int> UserId { get; set; }
        public string Name { get; set; }
        public string Email { get; set; }
        public bool EnableWebNotification { get; set; }
        public bool EnableHHTNotification { get; set; }
        public bool EnableEmailNotification { get; set; }
        public bool IsActive { get; set; }
        public int CreatedBy { get; set; }
        public System.DateTime CreatedDate { get; set; }
        public Nullable<int> UpdatedBy { get; set; }
        public Nullable<System.DateTime> UpdatedDate { get; set; }
        public Nullable<int> DeactivatedBy { get; set; }
        public Nullable<System.DateTime> DeactivatedDate { get; set; }
    
        public virtual a_notification_recipient a_notification_recipient { get; set; }
        public virtual a_user a_user { get; set; }
        public virtual a_user a_user1 { get; set; }
        public virtual a_user a_user2 { get; set; }
        public virtual a_user a_user3 { get; set; }
    }
}
