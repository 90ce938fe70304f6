/*
 * Envelope pairing a success flag and message with a j_notification_warehouse list, which the
 * constructor starts empty rather than null on creation.
 */
using System.Collections.Generic;

namespace Cyrivel.Sync.Model
{
    public class JsonSyncNotificationWarehouse
    {
        public JsonSyncNotificationWarehouse()
        {
            NotificationWarehouses = new List<j_notification_warehouse>();
        }

        public bool Success { get; set; }
        public string Message { get; set; }
        public List<j_notification_warehouse> NotificationWarehouses { get; set; }
    }
}
