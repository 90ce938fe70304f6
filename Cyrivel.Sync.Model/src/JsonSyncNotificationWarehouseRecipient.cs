/*
 * Envelope pairing a success flag and message with a j_notification_warehouse_recipient list,
 * which the constructor starts empty rather than null, so callers can add at once.
 */
using System.Collections.Generic;

namespace Cyrivel.Sync.Model
{
    public class JsonSyncNotificationWarehouseRecipient
    {
        public JsonSyncNotificationWarehouseRecipient()
        {
            NotificationWarehouseRecipients = new List<j_notification_warehouse_recipient>();
        }

        public bool Success { get; set; }
        public string Message { get; set; }
        public List<j_notification_warehouse_recipient> NotificationWarehouseRecipients { get; set; }
    }
}
