/*
 * Carries a Success flag, a Message text and a list of a_notification_warehouse records. The
 * constructor creates NotificationWarehouses as an empty list, so it is not null when an instance
 * is first made.
 */
using System;
using System.Collections.Generic;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Sync
{
    public class JsonIncomingNotificationWarehouse
    {
        public JsonIncomingNotificationWarehouse()
        {
            NotificationWarehouses = new List<a_notification_warehouse>();
        }
        public Boolean Success { get; set; }
        public string Message { get; set; }
        public List<a_notification_warehouse> NotificationWarehouses { get; set; }
    }
}
