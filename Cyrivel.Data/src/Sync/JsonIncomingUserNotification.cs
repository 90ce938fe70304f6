/*
 * Pairs a Success flag and a Message with a list of a_user_notification rows; the constructor
 * creates the list empty, so a new instance needs no null check.
 */
using System;
using System.Collections.Generic;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Sync
{
    public class JsonIncomingUserNotification
    {
        public JsonIncomingUserNotification()
        {
            UserNotifications = new List<a_user_notification>();
        }
        public Boolean Success { get; set; }
        public string Message { get; set; }
        public List<a_user_notification> UserNotifications { get; set; }
    }
}
