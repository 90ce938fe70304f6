/*
 * A SignalR hub for bearer-authenticated clients that logs connects, disconnects and client calls
 * under the caller's company id. Subscribe records one entry per username in a list shared by all
 * hub instances and places the connection in a SignalR group named after the warehouse id. When
 * the same user subscribes from a new connection, the old connection leaves its old warehouse
 * group first. UpdateStatus and SendMessage only write log entries and send nothing to clients.
 */
using Cyrivel.Api.Services;
using Cyrivel.Core.Helpers;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.SignalR;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Cyrivel.Api.Hubs
{
    [Authorize(AuthenticationSchemes = "Bearer")]
    public class MobileSyncHub : Hub
    {
        private readonly IUserService _userService;
        /// <summary>
        /// Static because a hub object does not outlive a single call, so this list is the only
        /// state shared across calls. Only Subscribe changes it, and disconnecting leaves entries
        /// in place.
        /// </summary>
        private static readonly List<ConnectedUser> ConnectedUsers = new List<ConnectedUser>();
        public MobileSyncHub(IUserService userService)
        {
            _userService = userService;
        }

        public override async Task OnConnectedAsync()
        {
            LogHelper LogHandler = new LogHelper()
            {
                Controller = nameof(MobileSyncHub),
                Username = _userService.GetUsername(),
                Action = nameof(MobileSyncHub)
            };

            await LogHandler.LogAsync(_userService.GetUserCompanyId(),
                "HubConnected", "User " + LogHandler.Username + " with ID " + Context.ConnectionId + " is connected to the hub");

            // Logging first means the connect entry is written before the base hub finishes its
            // own connection handling.
            await base.OnConnectedAsync();
        }

        public override async Task OnDisconnectedAsync(System.Exception exception)
        {
            LogHelper LogHandler = new LogHelper()
            {
                Controller = nameof(MobileSyncHub),
                Username = _userService.GetUsername(),
                Action = nameof(MobileSyncHub)
            };
            await LogHandler.LogAsync(_userService.GetUserCompanyId(),
                "HubDisconnected", "User " + LogHandler.Username + " with ID " + Context.ConnectionId + " is disconnected from the hub");
            // The exception is null on a clean client close and is passed on unchanged.
            await base.OnDisconnectedAsync(exception);
        }

        public void Subscribe(int WarehouseId)
        {
            LogHelper LogHandler = new LogHelper()
            {
                Controller = nameof(MobileSyncHub),
                Username = _userService.GetUsername(),
                Action = nameof(MobileSyncHub)
            };
            // The lock makes lookup-then-add atomic, so two concurrent subscriptions for one
            // username cannot both insert an entry.
            lock (ConnectedUsers)
            {
            ConnectedUser connectedUser = ConnectedUsers.FirstOrDefault(s => s.Username == _userService.GetUsername());

            if (connectedUser == null)
            {
                connectedUser = new ConnectedUser()
                {
                    Username = _userService.GetUsername(),
                    WarehouseId = WarehouseId,
                    ConnectionId = Context.ConnectionId
                };
                ConnectedUsers.Add(connectedUser);
            }
            else if (connectedUser.ConnectionId != Context.ConnectionId)
            {
                Groups.RemoveFromGroupAsync(connectedUser.ConnectionId, connectedUser.WarehouseId.ToString());
                connectedUser.ConnectionId = Context.ConnectionId;
                connectedUser.WarehouseId = WarehouseId;
            }
            }
            // Group names are the warehouse id as decimal text, e.g. 12 becomes "12", so
            // broadcasts to a warehouse must use the same string form.
            Groups.AddToGroupAsync(Context.ConnectionId, WarehouseId.ToString());
            LogHandler.Log(_userService.GetUserCompanyId(), "HubConnected", "User " + LogHandler.Username + " with ID " + Context.ConnectionId + " is subscribed to the hub", null);
        }

        /// <summary>
        /// The client-supplied op_type becomes the log category, so callers choose how their status
        /// lines are grouped.
        /// </summary>
        public async Task UpdateStatus(string message, string op_type)
        {
            LogHelper LogHandler = new LogHelper()
            {
                Controller = nameof(MobileSyncHub),
                Username = _userService.GetUsername(),
                Action = nameof(MobileSyncHub)
            };
            await LogHandler.LogAsync(_userService.GetUserCompanyId(), op_type, message + " for user " + LogHandler.Username + " with ID " + Context.ConnectionId);
        }

        public async Task SendMessage(string message)
        {
            LogHelper LogHandler = new LogHelper()
            {
                Controller = nameof(MobileSyncHub),
                Username = _userService.GetUsername(),
                Action = nameof(MobileSyncHub)
            };
            await LogHandler.LogAsync(_userService.GetUserCompanyId(), nameof(MobileSyncHub), "Two way communication is established between server and " + LogHandler.Username + " with ID " + Context.ConnectionId + ", message is [" + message + "]");
        }
        /// <summary>
        /// Per-user subscription record keyed by Username; ConnectionId and WarehouseId identify
        /// the group membership to remove when the user reconnects.
        /// </summary>
        private class ConnectedUser
        {
            public string Username { get; set; }
            public int WarehouseId { get; set; }
            public string ConnectionId { get; set; }
        }
    }
}
