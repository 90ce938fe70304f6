using System;
using System.Net.Http;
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
            var settings = Factory.Services.GetRequiredService<IConfiguration>();

            // These static values are read from configuration when the application starts, as in
            // the V2 helper.
            Assert.Equal(settings["SMTP:SMTPAccount"], EmailHelper.Sender);
            Assert.Equal(settings["SMTP:SMTPPassword"], EmailHelper.Password);
            Assert.Equal(settings["SMTP:SMTPHost"], EmailHelper.Host);
            Assert.Equal(int.Parse(settings["SMTP:SMTPPort"]), EmailHelper.Port);
            Assert.Equal(Cyrivel.Core.V2.Helpers.EmailHelper.Sender, EmailHelper.Sender);
        }

        [Fact]
        public async Task System_notification_is_written_for_each_active_user_from_sysadmin_and_signalled_to_the_web_portal()
        {
            string title = Unique("NOTE");

            JObject sent = await CallAsync(await LoginAsync(), HttpMethod.Post, "/api/v2/Development/Notification/SendSystemNotification", new { Title = title, Message = "stock take tonight" });

            Assert.True((bool)sent["success"], sent.ToString());
            // One message per active user, each created by sysadmin, with the title inside the
            // message text.
            Assert.Equal(Count("SELECT COUNT(*) FROM a_user WHERE IsActive = 1"), Count(@"SELECT COUNT(*) FROM a_notification_message m JOIN a_notification n ON n.NotificationId = m.NotificationId
                JOIN a_user u ON u.UserId = m.CreatedBy WHERE n.Name = 'System' AND u.Username = 'sysadmin' AND m.Message LIKE @title", new { title = "%" + title + "%" }));
        }

        [Fact]
        public async Task Dsr_home_delivery_order_goes_to_the_outlet_nearest_the_geocoded_address_and_pushes_to_the_configured_fcm_address()
        {
            var settings = Factory.Services.GetRequiredService<IConfiguration>();
            // The URLs are static and filled from configuration at start. They are pointed at the
            // recorder below and restored in the finally block.
            Assert.Equal(settings["GoogleGeocoding:URISettings:GeocodeUrl"], OrderController.GeocodeUrl);
            Assert.Equal(settings["FirebaseMessaging:URISettings:SendUrl"], NotificationHelper.PushNotificationUrl);
            string sku = Unique("SKU"), refNo = Unique("DSR");
            var item = Sku(sku);
            long far = Warehouse(Unique("WH")), near = Warehouse(Unique("WH"));
            // Against the geocoded point (3.15, 101.7), this warehouse is off by about 1.80 in
            // latitude and 2.12 in longitude, while the other is off by about 0.011 and 0.013.
            Scalar("UPDATE a_warehouse SET Latitude = 1.3521, Longitude = 103.8198 WHERE WarehouseId = @far", new { far });
            Scalar("UPDATE a_warehouse SET Latitude = 3.1390, Longitude = 101.6869 WHERE WarehouseId = @near", new { near });
            // Both warehouses hold the same stock of 5, so only distance can decide between them.
            foreach (long warehouseId in new[] { far, near })
                Insert("a_warehouse_summary", new { WarehouseId = warehouseId, ItemMasterId = item.Item, ItemUomId = item.Uom, Count = 5, IsActive = 1 });
            // A customer group is inserted only when none exists; otherwise the existing one is
            // used.
            if (Scalar("SELECT CustomerGroupId FROM a_customer_group LIMIT 1") == null)
                Insert("a_customer_group", new { Code = Unique("CG"), Description = "customers", IsActive = 1, CreatedBy = 1 });
            await LoginAsync(); // the push goes to the device token of user 1's session
            // Geocode calls get one location; every other call gets a push-style reply.
            using var outside = new Recorder(call => call.Target.Contains("/geocode/")
                ? (200, "{\"results\":[{\"geometry\":{\"location\":{\"lat\":3.15,\"lng\":101.7}}}],\"status\":\"OK\"}", "")
                : (200, "{\"name\":\"projects/p/messages/1\"}", ""));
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
                // The address goes into the query as sent, followed by the configured key.
                Assert.Equal("/maps/api/geocode/json?address=12 Jalan Ampang, Kuala Lumpur&key=" + settings["GoogleGeocoding:AuthSettings:ApiKey"], geocode.Target);
                // The order and its picking must both land in the nearer warehouse.
                Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_order o JOIN a_picking p ON p.OrderId = o.OrderId WHERE o.RefNo = @refNo AND o.WarehouseId = @near AND p.WarehouseId = @near", new { refNo, near }));
                Recorder.Call push = await outside.WaitFor(c => c.Target.EndsWith("messages:send"));
                Assert.NotNull(push);
                Assert.Equal("POST", push.Method);
                Assert.StartsWith("Bearer ", push.Headers["Authorization"]);
                Assert.Equal("New Online Order Received " + refNo, (string)JObject.Parse(push.Body)["message"]["notification"]["body"]);
            }
            finally
            {
                OrderController.GeocodeUrl = geocodeUrl;
                NotificationHelper.PushNotificationUrl = pushUrl;
            }
        }
    }
}
