/*
 * Tests that drive the sign-in, licence and rights endpoints over HTTP through the test host, then
 * check the JSON answers and the rows left in the database. Each test seeds the rows it needs
 * through the base class helpers, logs a user in or posts with a bare client, and reads results
 * back with SQL. The Cyrivel collection keeps xUnit from running these tests in parallel with the
 * other classes in that collection. Users get unique names so that no other test's login touches
 * their rows.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Cyrivel.Core.Helpers;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Cyrivel.Tests
{
    /// <summary>Device sign-in beyond the first login, the licence the company runs under, and the rights a group holds.</summary>
    [Collection("Cyrivel")]
    public class AuthenticationTests : JobTest
    {
        public AuthenticationTests(CyrivelFactory factory) : base(factory)
        {
        }

        [Fact]
        public async Task Auto_login_refreshes_the_device_session_and_answers_the_granted_modules_and_warehouses()
        {
            // The grant comes before the login so that the enableReceiving flag can be asserted
            // true in the header below.
            Grant("Receiving", "POST");
            // A user of its own (the admin's password and group), so no other login touches its session row.
            string device = Unique("HHT"), username = Unique("hht");
            // Insert returns the new row's id, which the map row and the session count below both
            // need. The stored password is copied from user 1 as it is, so the new user logs in
            // the same way the admin does.
            long userId = Insert("a_user", new { EntityId = 1, WarehouseId, UserGroupId, Username = username, Password = Scalar("SELECT Password FROM a_user WHERE UserId = 1"), IsActive = 1, CreatedBy = 1 });
            // This ties the new user to the test warehouse, and the locations list checked below
            // must include code WH01.
            Insert("a_user_warehouse_map", new { CompanyId, UserId = userId, WarehouseId, CreatedBy = 1 });
            HttpClient client = await LoginAsync(username);

            // The device name is unique on each run, so the session row it writes can be found and
            // counted exactly.
            JObject login = await CallAsync(client, HttpMethod.Put, "/api/v1/Authenticate/UpdateLogin", new { Username = username, DeviceName = device, DeviceType = "Android" });

            Assert.True((bool)login["success"], login.ToString());
            JToken header = login["authHeader"];
            Assert.True((bool)header["enableReceiving"]);
            Assert.Equal("CYRIVEL", (string)header["companyCode"]);
            Assert.Contains(header["locations"], x => (string)x["code"] == "WH01");
            // A count of exactly 1 holds only because both the user and the device are new. A
            // login that added a second session row, or left Token set to something other than
            // 'UNKNOWN', would fail here.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_user_session WHERE UserId = @userId AND DeviceName = @device AND DeviceType = 'Android' AND Token = 'UNKNOWN'", new { userId, device }));
        }

        /// <summary>
        /// The theory runs once for each route, five in all, and each run creates its own user.
        /// </summary>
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

            // A client with no login posts the credentials as form-urlencoded fields, not as JSON.
            // The plain password matches the stored value copied from user 1.
            HttpResponseMessage response = await Factory.CreateClient().PostAsync(route, new FormUrlEncodedContent(new Dictionary<string, string> { ["username"] = username, ["password"] = "Cyrivel#Admin1" }));
            JObject login = JObject.Parse(await response.Content.ReadAsStringAsync());

            Assert.True((bool)login["success"], login.ToString());
        }

        [Fact]
        public async Task Licence_renewal_is_refused_and_makes_no_key()
        {
            // No login is made, so the refusal comes with a client that is not signed in.
            HttpClient client = Factory.CreateClient();

            HttpResponseMessage response = await client.PostAsync("/api/Subscription/RenewLicense", Json(new { DaysToRenew = 365, EndDate = "2030-01-01", LastGracePeriod = 0, IdUser = "1" }));
            JObject renewed = JObject.Parse(await response.Content.ReadAsStringAsync());

            Assert.False((bool)renewed["success"], renewed.ToString());
            // A failed answer is not enough on its own: the company row must still read back no
            // licence key after the call.
            Assert.Null(Scalar("SELECT LicenseKey FROM a_company WHERE CompanyId = @CompanyId", new { CompanyId }));
        }

        [Fact]
        public async Task Development_generate_system_parameter_inserts_the_listed_parameters_once_for_the_company()
        {
            Grant("DevelopmentGenerateController", "Execute");
            // devuser has a fixed name that lasts across runs, so it is inserted only when no row
            // with that name exists yet. Otherwise each run would add another row with the same
            // username.
            if (Scalar("SELECT UserId FROM a_user WHERE Username = 'devuser'") == null)
                Insert("a_user", new { EntityId = 1, WarehouseId, UserGroupId, Username = "devuser", Password = Scalar("SELECT Password FROM a_user WHERE UserId = 1"), IsActive = 1, CreatedBy = 1 });
            HttpClient client = await LoginAsync("devuser");

            // The endpoint is called twice to show that a second run adds nothing more.
            for (int run = 0; run < 2; run++)
            {
                JObject generated = await CallAsync(client, HttpMethod.Post, "/api/v1/development/Generate/Generate_SystemParameter");
                Assert.True((bool)generated["success"], generated.ToString());
            }
            // There are two names with one row each, so the count is 2. Had the second call
            // inserted again, it would be 4. Rows of any other Type or with a non-empty
            // StringValue are not counted.
            Assert.Equal(2L, Count("SELECT COUNT(*) FROM a_system_parameter WHERE CompanyId = @CompanyId AND Name IN ('ReceivingPrefix', 'ReceivingFormat') AND Type = 2 AND StringValue = ''", new { CompanyId }));
        }

        [Theory]
        [InlineData("POST", "/api/v1/bridenix/Disposal/CreateDisposalOrder", "Disposal", "Get", "Not authenticated!")]
        [InlineData("POST", "/api/v1/bridenix/Disposal/UpdateDisposalOrder", "Disposal", "Get", "Not authenticated!")]
        [InlineData("POST", "/api/v1/jalnoto/Picking/UpdatePickingOrder", "Picking", "Read", "Not authenticated!")]
        [InlineData("POST", "/api/v1/Integration/MasterData/Bins", "Rfid_Raw_API", "API", "Unauthenticated access!")]
        [InlineData("PUT", "/api/v1/Issuance/UpdateDeliveryOrderBySerials", "Issuance", "view", "Not authenticated!")]
        [InlineData("POST", "/api/v1/Picking/CreateShipmentOrder", "Picking", "GetAllPickingOrders", "Not authenticated!")]
        [InlineData("POST", "/api/v2/aps/SalesReturn/UpdateFullNormalSalesReturn", "SalesReturn", "View", "Not authenticated!")]
        [InlineData("POST", "/api/v1/bridenix/Receiving/CreateReceivingOrderDoc", "Receiving", "GET", "Not authenticated!")]
        [InlineData("POST", "/api/v1/integration/MasterDataIntegration/UploadCustomers", "LOGIN", "READ", "Unauthenticated Access!")]
        [InlineData("POST", "/api/v1/jalnoto/Receiving/CreateReceivingOrderDoc", "Receiving", "Get", "Not authenticated!")]
        [InlineData("PUT", "/api/v1/jalnoto/Receiving/UpdateDiscrepancyOrderReceiving", "JALNOTO_Receiving", "Retrieve", "Not authenticated!")]
        [InlineData("POST", "/api/v1/StockCount/UpdateStockCount", "Stock_Take", "GET", "Not authenticated!")]
        [InlineData("PUT", "/api/v2/Receiving/UpdateReceivingOrder", "SERIAL", "Read", "Not authenticated!")]
        [InlineData("PUT", "/api/v2/dorvanix/Data/UpdateSkuImage", "Item", "Read", "Not authenticated!")]
        [InlineData("PUT", "/api/v2/dorvanix/Receiving/UpdateReverseSorting", "Receiving", "Read", "Not authenticated!")]
        [InlineData("POST", "/api/v2/valrito/Picking/UpdatePickingOrder", "Picking", "View", "Not authenticated!")]
        [InlineData("PUT", "/api/v2/valrito/Picking/UpdatePickingSerial", "Picking", "View", "Not authenticated!")]
        [InlineData("POST", "/api/v2/valrito/Picking/CreateShipmentOrder", "Picking", "View", "Not authenticated!")]
        [InlineData("POST", "/api/v2/pelvilix/Picking/UpdatePickingOrder", "Order", "Get", "Not authenticated!")]
        [InlineData("PUT", "/api/v2/pelvilix/Picking/UpdatePickingSerial", "Order", "Get", "Not authenticated!")]
        [InlineData("POST", "/api/v2/pelvilix/Picking/CreateShipmentOrder", "Order", "Get", "Not authenticated!")]
        [InlineData("POST", "/api/v2/pelvilix/Receiving/CreateReceivingOrderDoc", "Receiving", "Read", "Not authenticated!")]
        [InlineData("POST", "/api/v2/pelvilix/Receiving/UpdateReceivingOrderDoc", "Receiving", "Read", "Not authenticated!")]
        [InlineData("POST", "/api/v2/pelvilix/Receiving/UpdateReceivingOrder_Old", "Receiving", "Read", "Not authenticated!")]
        [InlineData("POST", "/api/v2/pelvilix/Receiving/UpdateReceivingOrder", "Receiving", "Read", "Not authenticated!")]
        [InlineData("POST", "/api/v2/pelvilix/Receiving/UpdateReceivingOrder_V2", "Receiving", "Read", "Not authenticated!")]
        [InlineData("POST", "/api/v2/pelvilix/Receiving/CreatePairingSerial", "Receiving", "Read", "Not authenticated!")]
        [InlineData("PUT", "/api/v1/Integration/Inventory/UpdateInventorySerials", "INVENTORY", "GET", "Unauthenticated access!")]
        [InlineData("PUT", "/api/v1/Integration/Inventory/UpdateDisposalOrderWELVELIA", "INVENTORY", "GET", "Unauthenticated access!")]
        [InlineData("PUT", "/api/v1/Integration/Inventory/UpdateWriteOffOrderWELVELIA", "INVENTORY", "GET", "Unauthenticated access!")]
        [InlineData("POST", "/api/v1/Disposal/CreateDisposalOrder", "Disposal", "Enquiry", "Not authenticated!")]
        [InlineData("POST", "/api/v1/Disposal/UpdateDisposalOrder", "Disposal", "Enquiry", "Not authenticated!")]
        [InlineData("POST", "/api/v1/LoanReturn/CreateLoan", "Receiving", "View", "Not authenticated!")]
        [InlineData("PUT", "/api/v1/LoanReturn/UpdateLoan", "Receiving", "View", "Not authenticated!")]
        [InlineData("POST", "/api/v2/pelvilix/StockCount/UpdateStockCount", "StockTake", "ApiRead", "Not authenticated!")]
        [InlineData("POST", "/api/v2/pelvilix/StockCount/UpdateStockCountOld", "StockTake", "ApiRead", "Not authenticated!")]
        public async Task A_group_holding_only_the_read_right_of_a_piece_is_refused_its_writes(string method, string route, string module, string readAction, string refusal)
        {
            // The new group starts with no rights. The one row inserted next gives it only the
            // read action named for this case.
            long groupId = Insert("a_user_group", new { CompanyId, Code = Unique("RO"), Description = module + " " + readAction, IsActive = 1, CreatedBy = 1 });
            // The action is looked up in an active module of this company whose Controller equals
            // the module name. LIMIT 1 takes a single row when several match.
            Insert("a_user_action", new { UserGroupId = groupId, ActionId = Scalar("SELECT a.ActionId FROM a_action a INNER JOIN a_module m ON m.ModuleId = a.ModuleId WHERE m.CompanyId = @CompanyId AND m.IsActive AND m.Controller = @module AND a.Name = @readAction LIMIT 1", new { CompanyId, module, readAction }), IsActive = 1, CreatedBy = 1 });
            string username = Unique("ro");
            // The password is encrypted here instead of being copied from user 1, so the stored
            // value has the same form the login compares.
            Insert("a_user", new { EntityId = 1, WarehouseId, UserGroupId = groupId, Username = username, Password = UtilitiesHelper.Encrypt("Cyrivel#Admin1"), IsActive = 1, CreatedBy = 1 });
            HttpClient client = await LoginAsync(username);

            // Every route gets the same small body. Only the refusal is checked, not any effect of
            // the body.
            JObject answer = await CallAsync(client, new HttpMethod(method), route, new { Warehouse = new { Code = "WH01" } });

            // Some routes wrap their results in a responseDetail array, and its first entry
            // carries success and message. Routes without one answer at the top level, which is
            // used instead.
            JToken refused = answer["responseDetail"]?[0] ?? answer;
            Assert.False((bool)refused["success"], answer.ToString());
            // The message differs by route family ("Not authenticated!", "Unauthenticated access!"
            // or "Unauthenticated Access!"). It is compared exactly, so even a change of case
            // fails the test.
            Assert.Equal(refusal, (string)refused["message"]);
        }
    }
}
