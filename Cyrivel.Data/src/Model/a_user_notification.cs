/*
 * Joins a user to a notification by their ids, with a virtual reference to each side.
 */
namespace Cyrivel.Data.Model
{
    public partial class a_user_notification
    {
        public int UserNotificationId { get; set; }
        public int UserId { get; set; }
        public int NotificationId { get; set; }
    
        public virtual a_notification a_notification { get; set; }
        public virtual a_user a_user { get; set; }
    }
}
