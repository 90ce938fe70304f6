/*
 * Envelope pairing a success flag and message with a j_notification_message list, which the
 * constructor starts empty rather than null.
 */
using System.Collections.Generic;

namespace Cyrivel.Sync.Model
{
    public class JsonSyncNotificationMessage
    {
        public JsonSyncNotificationMessage()
        {
            NotificationMessages = new List<j_notification_message>();
        }

        public bool Success { get; set; }
        public string Message { get; set; }
        public List<j_notification_message> NotificationMessages { get; set; }
    }
}
