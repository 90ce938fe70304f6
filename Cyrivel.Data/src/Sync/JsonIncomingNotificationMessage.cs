/*
 * Holds a Success flag, a Message string and a list of a_notification_message records. The
 * constructor starts NotificationMessages as an empty list, so a new instance does not hold null.
 */
using System;
using System.Collections.Generic;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Sync
{
    public class JsonIncomingNotificationMessage
    {
        public JsonIncomingNotificationMessage()
        {
            NotificationMessages = new List<a_notification_message>();
        }
        public Boolean Success { get; set; }
        public string Message { get; set; }
        public List<a_notification_message> NotificationMessages { get; set; }
    }
}
