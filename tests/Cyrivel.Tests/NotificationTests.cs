/*
 * Integration tests for the mail, system-notification and push paths of the API, each run against
 * the host that the shared factory builds. Results are checked through configuration values,
 * database rows, or traffic caught on local listeners. Two tests swap process-wide static settings
 * for local endpoints: the geocode and push addresses in one, the SMTP host and port in the other.
 * Each acts, then puts the saved values back in a finally block, so later tests in the collection
 * see the configured ones again.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;
using Cyrivel.Api.Controllers.V1.DSR;
using Cyrivel.Core.Helpers;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Cyrivel.Tests
{
    /// <summary>Mail and push notifications, and the outside addresses the DSR home-delivery order calls.</summary>
    [Collection("Cyrivel")]
    public class NotificationTests : JobTest
    {
        public NotificationTests(CyrivelFactory factory) : base(factory)
        {
        }

        [Fact]
        public void V1_mail_helper_gets_the_smtp_sender_and_server_at_start_as_the_v2_one_does()
        {
            // The configuration comes from the host's own service container, so the comparisons
            // use exactly the values the running program loaded.
            var settings = Factory.Services.GetRequiredService<IConfiguration>();

            Assert.Equal(settings["SMTP:SMTPAccount"], EmailHelper.Sender);
            Assert.Equal(settings["SMTP:SMTPPassword"], EmailHelper.Password);
            Assert.Equal(settings["SMTP:SMTPHost"], EmailHelper.Host);
            // The helper keeps the port as an int, so the configured string is parsed first; a
            // missing or non-numeric setting throws here and fails the test before the comparison.
            Assert.Equal(int.Parse(settings["SMTP:SMTPPort"]), EmailHelper.Port);
            Assert.Equal(Cyrivel.Core.V2.Helpers.EmailHelper.Sender, EmailHelper.Sender);
        }

        [Fact]
        public async Task System_notification_is_written_for_each_active_user_from_sysadmin_and_signalled_to_the_web_portal()
        {
            // A unique title lets the LIKE below count only the rows written by this run, even
            // though other runs leave notifications in the same tables.
            string title = Unique("NOTE");

            JObject sent = await CallAsync(await LoginAsync(), HttpMethod.Post, "/api/v2/Development/Notification/SendSystemNotification", new { Title = title, Message = "stock take tonight" });

            Assert.True((bool)sent["success"], sent.ToString());
            // One message per active user is expected: with 4 active users, the join must find 4
            // System messages created by sysadmin that carry the title. The active-user count is
            // read after the call, so a user activated or deactivated in between would make the
            // two counts differ.
            Assert.Equal(Count("SELECT COUNT(*) FROM a_user WHERE IsActive = 1"), Count(@"SELECT COUNT(*) FROM a_notification_message m JOIN a_notification n ON n.NotificationId = m.NotificationId
                JOIN a_user u ON u.UserId = m.CreatedBy WHERE n.Name = 'System' AND u.Username = 'sysadmin' AND m.Message LIKE @title", new { title = "%" + title + "%" }));
        }

        [Fact]
        public async Task Dsr_home_delivery_order_goes_to_the_outlet_nearest_the_geocoded_address_and_pushes_to_the_configured_fcm_address()
        {
            var settings = Factory.Services.GetRequiredService<IConfiguration>();
            Assert.Equal(settings["GoogleGeocoding:URISettings:GeocodeUrl"], OrderController.GeocodeUrl);
            Assert.Equal(settings["FirebaseMessaging:URISettings:SendUrl"], NotificationHelper.PushNotificationUrl);
            string sku = Unique("SKU"), refNo = Unique("DSR");
            var item = Sku(sku);
            long far = Warehouse(Unique("WH")), near = Warehouse(Unique("WH"));
            // The geocoded point answered below is 3.15, 101.7. Against the near warehouse the
            // gaps are about 0.011 and 0.013 degrees; against the far one they are about 1.8 and
            // 3.4, so any distance ordering picks near.
            Scalar("UPDATE a_warehouse SET Latitude = 1.3521, Longitude = 103.8198 WHERE WarehouseId = @far", new { far });
            Scalar("UPDATE a_warehouse SET Latitude = 3.1390, Longitude = 101.6869 WHERE WarehouseId = @near", new { near });
            // Both warehouses hold 5 units of the SKU, so stock cannot decide between them and
            // only distance does.
            foreach (long warehouseId in new[] { far, near })
                Insert("a_warehouse_summary", new { WarehouseId = warehouseId, ItemMasterId = item.Item, ItemUomId = item.Uom, Count = 5, IsActive = 1 });
            // A customer group is added only when the table has none; an existing one is reused.
            if (Scalar("SELECT CustomerGroupId FROM a_customer_group LIMIT 1") == null)
                Insert("a_customer_group", new { Code = Unique("CG"), Description = "customers", IsActive = 1, CreatedBy = 1 });
            await LoginAsync(); // the push goes to the device token of user 1's session
            // Every geocode request gets the same fixed location, and any other request gets a
            // message name in the shape of a successful push reply.
            using var outside = new Recorder(call => call.Target.Contains("/geocode/")
                ? (200, "{\"results\":[{\"geometry\":{\"location\":{\"lat\":3.15,\"lng\":101.7}}}],\"status\":\"OK\"}", "")
                : (200, "{\"name\":\"projects/p/messages/1\"}", ""));
            // The configured addresses are kept so the finally block can restore them whatever the
            // assertions do.
            string geocodeUrl = OrderController.GeocodeUrl, pushUrl = NotificationHelper.PushNotificationUrl;
            OrderController.GeocodeUrl = outside.Url + "/maps/api/geocode/json";
            NotificationHelper.PushNotificationUrl = outside.Url + "/v1/projects/p/messages:send";
            try
            {
                JObject created = await CallAsync(ApiKeyClient(), HttpMethod.Post, "/api/v1/DSR/Order/Create", new
                {
                    orderId = refNo, orderType = "3",
                    UserInfo = new { contact = Unique("C"), countryCode = 60, phone = "123456789", address = "12 Jalan Ampang, Kuala Lumpur" },
                    Products = new[] { new { skuCode = sku, quantity = 2 } }
                });

                Assert.Equal("0000", (string)created["code"]);
                Recorder.Call geocode = await outside.WaitFor(c => c.Target.Contains("/geocode/"));
                // The target holds the address unescaped, followed by the key from configuration,
                // so a change in encoding or in the key's source breaks this equality.
                Assert.Equal("/maps/api/geocode/json?address=12 Jalan Ampang, Kuala Lumpur&key=" + settings["GoogleGeocoding:AuthSettings:ApiKey"], geocode.Target);
                // Exactly one order with this reference must sit at the near warehouse, with its
                // picking order at the same warehouse.
                Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_order o JOIN a_picking p ON p.OrderId = o.OrderId WHERE o.RefNo = @refNo AND o.WarehouseId = @near AND p.WarehouseId = @near", new { refNo, near }));
                Recorder.Call push = await outside.WaitFor(c => c.Target.EndsWith("messages:send"));
                Assert.NotNull(push);
                Assert.Equal("POST", push.Method);
                // Only the scheme of the Authorization header is checked, since the token itself
                // is not fixed.
                Assert.StartsWith("Bearer ", push.Headers["Authorization"]);
                Assert.Equal("New Online Order Received " + refNo, (string)JObject.Parse(push.Body)["message"]["notification"]["body"]);
            }
            finally
            {
                OrderController.GeocodeUrl = geocodeUrl;
                NotificationHelper.PushNotificationUrl = pushUrl;
            }
        }

        [Fact]
        public async Task Warehouse_sync_downtime_mail_is_built_from_the_shipped_templates_with_the_last_sync_date()
        {
            string code = Unique("WH");
            long warehouse = Warehouse(code);
            Scalar("UPDATE a_warehouse SET LastSyncDate = '2020-01-02 03:04:05' WHERE WarehouseId = @warehouse", new { warehouse });
            // The notification is looked up by name and inserted only when missing, so repeated
            // runs reuse one row.
            object notification = Scalar("SELECT NotificationId FROM a_notification WHERE Name = 'Warehouse Sync Downtime'")
                ?? Insert("a_notification", new { CompanyId, Name = "Warehouse Sync Downtime", HasApprovalLevel = 0, IsActive = 1 });
            if (Scalar("SELECT SystemParameterId FROM a_system_parameter WHERE CompanyId = @CompanyId AND Name = 'EnableDowntimeNotification'", new { CompanyId }) == null)
                Insert("a_system_parameter", new { CompanyId, Name = "EnableDowntimeNotification", Type = 1, BitValue = 1 });
            // The recipient, configuration and detail rows chain this warehouse's recipient to the
            // downtime notification with email switched on.
            long recipient = Insert("a_notification_recipient", new { WarehouseId = warehouse, Name = "store lead", Email = "lead@example.com", IsActive = 1, CreatedBy = 1 });
            long cfg = Insert("a_notification_cfg", new { NotificationRecipientId = recipient, EnableEmailNotification = 1, CreatedBy = 1 });
            Insert("a_notification_cfg_dtl", new { NotificationCfgId = cfg, NotificationId = notification, ApprovalLevel = 0, CreatedBy = 1 });
            // The SMTP stand-in's own session code, on a free port, keeping the mail in a folder of this test.
            var smtp = new TcpListener(IPAddress.Loopback, 0);
            // The listener was made on port 0, so the system picks a free port, which is read back
            // from LocalEndpoint when the helper is redirected.
            smtp.Start();
            string folder = Directory.CreateTempSubdirectory().FullName, host = EmailHelper.Host;
            int port = EmailHelper.Port;
            // Each accepted connection gets its own session, started without awaiting, so several
            // mails can arrive at once. The loop has no end of its own; its wait ends only when
            // the listener is stopped in the finally block.
            _ = Task.Run(async () => { while (true) _ = new SmtpServer.SmtpSession(await smtp.AcceptTcpClientAsync(), folder, false).Run(); });
            EmailHelper.Host = "127.0.0.1";
            EmailHelper.Port = ((IPEndPoint)smtp.LocalEndpoint).Port;
            try
            {
                // A bare client is used: the check route is called without a login.
                HttpResponseMessage checkedSync = await Factory.CreateClient().PostAsync("/api/v2/Dorvanix/MarkSold/WarehouseSyncStatusCheck", null);

                Assert.True(checkedSync.IsSuccessStatusCode);
                // Quoted-printable soft line breaks are removed so a phrase wrapped across lines
                // still matches. Single on the warehouse code picks this test's mail and fails if
                // there is none or more than one.
                string mail = Directory.GetFiles(folder).Select(File.ReadAllText).Single(m => m.Contains(code)).Replace("=\r\n", "");
                Assert.Contains("since 2020-01-02 03:04:05", mail);
            }
            finally
            {
                EmailHelper.Host = host;
                EmailHelper.Port = port;
                smtp.Stop();
                Directory.Delete(folder, true);
            }
        }
    }
}
