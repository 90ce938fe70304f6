/*
 * Envelope pairing a success flag and message with a j_notification list, which the constructor
 * starts empty, not null.
 */
using System.Collections.Generic;

namespace Cyrivel.Sync.Model
{
    public class JsonSyncNotification
    {
        public JsonSyncNotification()
        {
            Notifications = new List<j_notification>();
        }

        public bool Success { get; set; }
        public string Message { get; set; }
        public List<j_notification> Notifications { get; set; }
    }
}
