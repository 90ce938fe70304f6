/*
 * Opens each named hub with a login token, sends one SendMessage call and disposes the connection.
 * It then expects exactly one system-log row under the hub's name, the admin user and the test
 * company, whose description holds the message in brackets.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR.Client;
using Xunit;

namespace Cyrivel.Tests
{
    /// <summary>The SignalR hubs the mobile devices keep open, reached with a login token as a device would.</summary>
    [Collection("Cyrivel")]
    public class HubTests : JobTest
    {
        public HubTests(CyrivelFactory factory) : base(factory)
        {
        }

        [Theory]
        [InlineData("NotificationHub")]
        [InlineData("MobileSyncHub")]
        public async Task Hub_message_from_a_logged_in_device_is_logged_under_its_user(string hub)
        {
            // A unique message keeps the LIKE match to the row this run writes.
            string message = Unique("MSG");
            HubConnection connection = await HubAsync(hub);

            await connection.StartAsync();
            await connection.InvokeAsync("SendMessage", message);
            await connection.DisposeAsync();

            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_system_log WHERE Controller = @hub AND TransactedBy = 'admin' AND CompanyId = @CompanyId AND Description LIKE @like",
                new { hub, CompanyId, like = "%[" + message + "]%" }));
        }
    }
}
