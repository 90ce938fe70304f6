using System;
using System.Threading.Tasks;
using Cyrivel.Core.Helpers;
using Microsoft.AspNetCore.SignalR;
using Serilog;

namespace Cyrivel.Core.V2.Helpers
{
    /// <summary>The events the notification service sends to the clients of the notification hub.</summary>
    public static class EventModel
    {
        /// <summary>Receiving work changed: the handhelds reload their receiving tasks.</summary>
        public const string receivingTask = "ReceivingTask";
    }

    /// <summary>
    /// Sends an event to every client of the program's notification hub (the hub's clients are
    /// handed to SignalRHelper at start). While no hub runs in this process nothing is sent; a
    /// failure is only logged, since callers do not await it.
    /// </summary>
    public static class Notification_Service
    {
        public static async Task SendMessageAsync(int messageType, string message, string eventName, int userId)
        {
            if (SignalRHelper.NotificationClients == null)
                return;

            try
            {
                await SignalRHelper.NotificationClients.All.SendAsync(eventName, new { MessageType = messageType, Message = message, UserId = userId });
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Event {Event} was not sent", eventName);
            }
        }
    }
}
