/*
 * Envelope pairing a success flag and message with a j_user_notification list, which the
 * constructor starts empty rather than null.
 */
using System.Collections.Generic;

namespace Cyrivel.Sync.Model
{
    public class JsonSyncUserNotification
    {
        public JsonSyncUserNotification()
        {
            UserNotifications = new List<j_user_notification>();
        }

        public bool Success { get; set; }
        public string Message { get; set; }
        public List<j_user_notification> UserNotifications { get; set; }
    }
}
