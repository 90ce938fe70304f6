using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Cyrivel.Tests
{
    /// <summary>Device sign-in beyond the first login, and the licence the company runs under.</summary>
    [Collection("Cyrivel")]
    public class AuthenticationTests : JobTest
    {
        public AuthenticationTests(CyrivelFactory factory) : base(factory)
        {
        }

        [Fact]
        public async Task Auto_login_refreshes_the_device_session_and_answers_the_granted_modules_and_warehouses()
        {
            Grant("Receiving", "POST");
            // A user of its own (the admin's password and group), so no other login touches its session row.
            string device = Unique("HHT"), username = Unique("hht");
            long userId = Insert("a_user", new { EntityId = 1, WarehouseId, UserGroupId, Username = username, Password = Scalar("SELECT Password FROM a_user WHERE UserId = 1"), IsActive = 1, CreatedBy = 1 });
            Insert("a_user_warehouse_map", new { CompanyId, UserId = userId, WarehouseId, CreatedBy = 1 });
            HttpClient client = await LoginAsync(username);

            JObject login = await CallAsync(client, HttpMethod.Put, "/api/v1/Authenticate/UpdateLogin", new { Username = username, DeviceName = device, DeviceType = "Android" });

            Assert.True((bool)login["success"], login.ToString());
            JToken header = login["authHeader"];
            Assert.True((bool)header["enableReceiving"]);
            Assert.Equal("CYRIVEL", (string)header["companyCode"]);
            Assert.Contains(header["locations"], x => (string)x["code"] == "WH01");
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_user_session WHERE UserId = @userId AND DeviceName = @device AND DeviceType = 'Android' AND Token = 'UNKNOWN'", new { userId, device }));
        }

        [Theory]
        [InlineData("/api/v1/Authenticate/GetToken")]
        [InlineData("/api/v1/Dorvanix/Authenticate/APILogin")]
        [InlineData("/api/v1/pelvilix/Authenticate/APILogin")]
        [InlineData("/api/v2/pelvilix/Authenticate/GetToken")]
        [InlineData("/api/v2/Authenticate/GetToken")]
        public async Task Server_token_login_takes_the_credentials_as_form_fields(string route)
        {
            // A user of its own, so no other login touches its session row.
            string username = Unique("srv");
            Insert("a_user", new { EntityId = 1, WarehouseId, UserGroupId, Username = username, Password = Scalar("SELECT Password FROM a_user WHERE UserId = 1"), IsActive = 1, CreatedBy = 1 });

            HttpResponseMessage response = await Factory.CreateClient().PostAsync(route, new FormUrlEncodedContent(new Dictionary<string, string> { ["username"] = username, ["password"] = "Cyrivel#Admin1" }));
            JObject login = JObject.Parse(await response.Content.ReadAsStringAsync());

            Assert.True((bool)login["success"], login.ToString());
        }

        [Fact]
        public async Task Licence_renewal_is_refused_and_makes_no_key()
        {
            HttpClient client = Factory.CreateClient();

            HttpResponseMessage response = await client.PostAsync("/api/Subscription/RenewLicense", Json(new { DaysToRenew = 365, EndDate = "2030-01-01", LastGracePeriod = 0, IdUser = "1" }));
            JObject renewed = JObject.Parse(await response.Content.ReadAsStringAsync());

            Assert.False((bool)renewed["success"], renewed.ToString());
            Assert.Null(Scalar("SELECT LicenseKey FROM a_company WHERE CompanyId = @CompanyId", new { CompanyId }));
        }

        [Fact]
        public async Task Development_generate_system_parameter_inserts_the_listed_parameters_once_for_the_company()
        {
            Grant("DevelopmentGenerateController", "Execute");
            if (Scalar("SELECT UserId FROM a_user WHERE Username = 'devuser'") == null)
                Insert("a_user", new { EntityId = 1, WarehouseId, UserGroupId, Username = "devuser", Password = Scalar("SELECT Password FROM a_user WHERE UserId = 1"), IsActive = 1, CreatedBy = 1 });
            HttpClient client = await LoginAsync("devuser");

            for (int run = 0; run < 2; run++)
            {
                JObject generated = await CallAsync(client, HttpMethod.Post, "/api/v1/development/Generate/Generate_SystemParameter");
                Assert.True((bool)generated["success"], generated.ToString());
            }
            Assert.Equal(2L, Count("SELECT COUNT(*) FROM a_system_parameter WHERE CompanyId = @CompanyId AND Name IN ('ReceivingPrefix', 'ReceivingFormat') AND Type = 2 AND StringValue = ''", new { CompanyId }));
        }
    }
}
