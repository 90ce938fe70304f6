/*
 * Envelope pairing a success flag and message with a j_notification_ext list, which the
 * constructor starts empty rather than null.
 */
using System.Collections.Generic;

namespace Cyrivel.Sync.Model
{
    public class JsonSyncNotificationExt
    {
        public JsonSyncNotificationExt()
        {
            NotificationExts = new List<j_notification_ext>();
        }

        public bool Success { get; set; }
        public string Message { get; set; }
        public List<j_notification_ext> NotificationExts { get; set; }
    }
}
