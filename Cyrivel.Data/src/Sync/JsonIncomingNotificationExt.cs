/*
 * Wraps a Success flag, a Message string and a list of a_notification_ext records.
 * NotificationExts is created empty at construction, so it is not null initially.
 */
using System;
using System.Collections.Generic;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Sync
{
    public class JsonIncomingNotificationExt
    {
        public JsonIncomingNotificationExt()
        {
            NotificationExts = new List<a_notification_ext>();
        }
        public Boolean Success { get; set; }
        public string Message { get; set; }
        public List<a_notification_ext> NotificationExts { get; set; }
    }
}
