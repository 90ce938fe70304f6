using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR;
using Serilog;

namespace Cyrivel.Core.Helpers
{
    /// <summary>
    /// Tells the clients of the program's notification hub that a record was acted on. The hub is
    /// part of the API, so the API hands the hub's clients to this helper at start, as it hands
    /// its settings to the other helpers.
    /// </summary>
    public static class SignalRHelper
    {
        /// <summary>
        /// Clients of the notification hub; set by the API at start. While it is unset (no hub
        /// runs in this process) nothing is sent.
        /// </summary>
        public static IHubClients NotificationClients { get; set; }

        /// <summary>
        /// Sends "ActionNotification" to the clients subscribed to the warehouse's group (the hub
        /// names its groups by warehouse id), or to every client when no warehouse (0) is given.
        /// Callers run it without awaiting, so a failure is only logged.
        /// </summary>
        public static async Task ActionNotification(int messageType, string action, int companyId, int warehouseId, string message, Type entityType, long recordId, int userId, string tableName, bool hasApprovalLevel)
        {
            if (NotificationClients == null)
                return;

            try
            {
                var notification = new
                {
                    MessageType = messageType,
                    Action = action,
                    CompanyId = companyId,
                    WarehouseId = warehouseId,
                    Message = message,
                    Entity = entityType.Name,
                    RecordId = recordId,
                    UserId = userId,
                    TableName = tableName,
                    HasApprovalLevel = hasApprovalLevel
                };

                IClientProxy clients = warehouseId == 0 ? NotificationClients.All : NotificationClients.Group(warehouseId.ToString());
                await clients.SendAsync("ActionNotification", notification);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Action notification ({Action} {TableName} {RecordId}) was not sent", action, tableName, recordId);
            }
        }
    }
}
