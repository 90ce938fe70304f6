/*
 * Holds a Success flag, a Message text and a list of a_notification records. The constructor
 * starts Notifications as an empty list rather than null.
 */
using System;
using System.Collections.Generic;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Sync
{
    public class JsonIncomingNotification
    {
        public JsonIncomingNotification()
        {
            Notifications = new List<a_notification>();
        }
        public Boolean Success { get; set; }
        public string Message { get; set; }
        public List<a_notification> Notifications { get; set; }
    }
}
