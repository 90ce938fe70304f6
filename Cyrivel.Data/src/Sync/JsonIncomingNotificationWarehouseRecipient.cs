/*
 * Holds a Success flag, a Message string and a list of a_notification_warehouse_recipient records.
 * The constructor starts NotificationWarehouseRecipients as an empty list, so a freshly created
 * instance never holds null there until the property is reassigned.
 */
using System;
using System.Collections.Generic;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Sync
{
    public class JsonIncomingNotificationWarehouseRecipient
    {
        public JsonIncomingNotificationWarehouseRecipient()
        {
            NotificationWarehouseRecipients = new List<a_notification_warehouse_recipient>();
        }
        public Boolean Success { get; set; }
        public string Message { get; set; }
        public List<a_notification_warehouse_recipient> NotificationWarehouseRecipients { get; set; }
    }
}
