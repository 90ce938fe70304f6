/*
 * Records a message text raised for a notification and aimed at the id held in IntendedTo. IsSent
 * and IsRead are separate flags that both start false on a new instance, and CreatedDate stays
 * DateTime.MinValue until assigned.
 */
namespace Cyrivel.Data.Model
{
    using System;
    
    public class a_notification_message
    {
        public int NotificationMessageId { get; set; }
        public int NotificationId { get; set; }
        public string Message { get; set; }
        public int IntendedTo { get; set; }
        public bool IsSent { get; set; }
        public bool IsRead { get; set; }
        public int CreatedBy { get; set; }
        public System.DateTime CreatedDate { get; set; }
    
        public virtual a_notification a_notification { get; set; }
        public virtual a_user a_user { get; set; }
        public virtual a_user a_user1 { get; set; }
    }
}
