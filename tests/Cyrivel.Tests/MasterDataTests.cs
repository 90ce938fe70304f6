/*
 * Integration tests for master data that outside systems push in or read through the API: bins,
 * item masters, units, users, zones, vendors, warehouse setup and file upload, plus a direct call
 * to the item master listing. Most tests grant a module and action, seed rows through the
 * inherited helpers, log in, call a route, and then check the JSON answer and the rows written.
 * Success is read either from a top-level flag or from each entry of responseDetail, depending on
 * the route. Two tests skip HTTP entirely or use a fresh client from Factory.
 */
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Cyrivel.Core.V2.Logics;
using JsonDataClass.Standard;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Cyrivel.Tests
{
    /// <summary>Master data that outside systems push in through the integration API.</summary>
    [Collection("Cyrivel")]
    public class MasterDataTests : JobTest
    {
        /// <summary>
        /// The factory is handed to JobTest, whose helpers every test here calls unqualified.
        /// </summary>
        public MasterDataTests(CyrivelFactory factory) : base(factory)
        {
        }

        [Fact]
        public async Task Integration_bins_are_created_in_their_zone_with_one_issuance_staging_bin_a_warehouse()
        {
            Grant("MasterData", "Update");
            string wh = Unique("WH"), zone = Unique("Z"), first = Unique("B"), second = Unique("B");
            long warehouseId = Warehouse(wh);
            long zoneId = Insert("a_zone", new { WarehouseId = warehouseId, Code = zone, Description = zone, IsActive = 1, CreatedBy = 1 });
            HttpClient client = await LoginAsync();

            // Both bins in the one request ask to be the Issuance staging bin of the same
            // warehouse.
            JObject created = await CallAsync(client, HttpMethod.Post, "/api/v1/Integration/MasterData/Bins", new
            {
                Bin = new[]
                {
                    new { Code = first, Description = first, Zone = zone, Warehouse = wh, Entity = "HQ", Staging = "Issuance" },
                    new { Code = second, Description = second, Zone = zone, Warehouse = wh, Entity = "HQ", Staging = "Issuance" }
                }
            });

            JToken[] results = created["responseDetail"].ToArray();
            Assert.True((bool)results[0]["success"], created.ToString());
            // Only the first bin may succeed; the second is refused because the warehouse already
            // has its issuance staging bin.
            Assert.False((bool)results[1]["success"], created.ToString());
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_bin WHERE ZoneId = @zoneId AND Code = @first AND IsIssuanceStaging = 1 AND IsActive = 1", new { zoneId, first }));
            // The refused bin must not be written at all, not even as a plain bin.
            Assert.Equal(0L, Count("SELECT COUNT(*) FROM a_bin WHERE Code = @second", new { second }));

            string other = Unique("B");
            Bin(other, warehouseId);
            // A PUT that turns an existing bin of the same warehouse into the Issuance staging bin
            // is refused as well.
            JObject staged = await CallAsync(client, HttpMethod.Put, "/api/v1/Integration/MasterData/Bins", new { Bin = new[] { new { Code = other, Description = other, Zone = other, Warehouse = wh, Entity = "HQ", Staging = "Issuance", IsActive = true } } });
            Assert.False((bool)staged["responseDetail"][0]["success"], staged.ToString());
            // After both attempts, the warehouse still has exactly one issuance staging bin.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_bin b JOIN a_zone z ON z.ZoneId = b.ZoneId WHERE z.WarehouseId = @warehouseId AND b.IsIssuanceStaging = 1", new { warehouseId }));
        }
        [Fact]
        public async Task Integration_item_masters_store_the_unit_multiplier_and_base_flag_sent_on_create_and_on_a_new_unit()
        {
            Grant("MasterData", "Api");
            string group = Unique("G"), brand = Unique("B"), boxed = Unique("SKU"), loose = Unique("SKU");
            Insert("a_item_group", new { CompanyId, Code = group, Description = group, IsActive = 1, CreatedBy = 1 });
            Insert("a_item_brand", new { CompanyId, Code = brand, Description = brand, IsActive = 1, CreatedBy = 1 });
            HttpClient client = await LoginAsync();

            // One item is sent as a non-base BOX of 12 and the other as a base PCS of 1.
            JObject created = await CallAsync(client, HttpMethod.Post, "/api/v1/Integration/MasterData/ItemMasters", new
            {
                ItemMasters = new[]
                {
                    new { Code = boxed, Description = boxed, ItemGroup = group, ItemBrand = brand, ItemUOM = "BOX", Multiplier = 12, IsBase = false },
                    new { Code = loose, Description = loose, ItemGroup = group, ItemBrand = brand, ItemUOM = "PCS", Multiplier = 1, IsBase = true }
                }
            });
            // The PUT adds a CTN unit of 24 to the loose item, which already has PCS.
            JObject updated = await CallAsync(client, HttpMethod.Put, "/api/v1/Integration/MasterData/ItemMasters", new
            {
                ItemMasters = new[] { new { Code = loose, Description = loose, ItemGroup = group, ItemBrand = brand, ItemUOM = "CTN", Multiplier = 24, IsBase = false } }
            });

            // Every entry of both answers must succeed; the two answers are joined for the failure
            // message.
            Assert.True(created["responseDetail"].Concat(updated["responseDetail"]).All(x => (bool)x["success"]), created.ToString() + updated);
            const string unit = "SELECT COUNT(*) FROM a_item_uom u JOIN a_item_master m ON m.ItemMasterId = u.ItemMasterId WHERE m.Code = @code AND u.Code = @uom AND u.Multiplier = @multiplier AND u.IsBase = @isBase";
            Assert.Equal(1L, Count(unit, new { code = boxed, uom = "BOX", multiplier = 12, isBase = false }));
            Assert.Equal(1L, Count(unit, new { code = loose, uom = "PCS", multiplier = 1, isBase = true }));
            Assert.Equal(1L, Count(unit, new { code = loose, uom = "CTN", multiplier = 24, isBase = false }));
        }
        [Fact]
        public async Task Integration_uploaded_item_gets_its_unit_as_base_unit_of_one_and_an_uploaded_unit_counts_one()
        {
            Grant("MasterData", "Update");
            string group = Unique("G"), sku = Unique("SKU");
            Insert("a_item_group", new { CompanyId, Code = group, Description = group, IsActive = 1, CreatedBy = 1 });
            // The brand is seeded with the same code as the group.
            Insert("a_item_brand", new { CompanyId, Code = group, Description = group, IsActive = 1, CreatedBy = 1 });
            HttpClient client = await LoginAsync();

            JObject item = await CallAsync(client, HttpMethod.Post, "/api/v1/integration/MasterDataIntegration/UploadItemMasters", new { ItemLists = new[] { new { ItemCode = sku, Description = sku, ItemGroup = group, UOM = "PCS" } } });
            JObject unit = await CallAsync(client, HttpMethod.Post, "/api/v1/integration/MasterDataIntegration/UploadItemUom", new { UomLists = new[] { new { ItemCode = sku, UOM = "BOX", Description = "BOX" } } });

            Assert.True((bool)item["success"] && (bool)unit["success"], item.ToString() + unit);
            // Each unit is written as code, whole multiplier and IsBase, in id order: the uploaded
            // item's PCS is base with 1, and the uploaded BOX also counts 1 but is not base.
            Assert.Equal("PCS 1 1,BOX 1 0", Scalar("SELECT GROUP_CONCAT(CONCAT_WS(' ', u.Code, FLOOR(u.Multiplier), u.IsBase) ORDER BY u.ItemUomId) FROM a_item_uom u JOIN a_item_master m ON m.ItemMasterId = u.ItemMasterId WHERE m.Code = @sku", new { sku }));
        }
        [Fact]
        public async Task Integration_user_is_created_with_a_password_it_can_then_log_in_with()
        {
            Grant("TransferIssuanceController", "Create");
            string username = Unique("user"), password = Unique("Pw#");
            HttpClient client = await LoginAsync();

            JObject created = await CallAsync(client, HttpMethod.Post, "/api/v1/Integration/User/User", new
            {
                Users = new[] { new { Username = username, Password = password, EntityCode = "HQ", WarehouseCode = "WH01", UserGroup = "ADMIN" } }
            });
            Assert.True((bool)created["responseDetail"].Single()["success"], created.ToString());
            // Password <> @password requires the stored value to differ from the plain text sent;
            // the warehouse and group codes sent must resolve to ids 1.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_user WHERE Username = @username AND Password <> @password AND WarehouseId = 1 AND UserGroupId = 1 AND IsActive = 1", new { username, password }));

            // A new client from Factory is used, so the login stands on the created user's
            // credentials alone; Json builds the request body.
            HttpResponseMessage login = await Factory.CreateClient().PostAsync("/api/v1/Authenticate/ApiLogin", Json(new { Username = username, Password = password }));
            JObject answer = JObject.Parse(await login.Content.ReadAsStringAsync());
            Assert.True((bool)answer["success"], answer.ToString());
            // A successful login must also return a Token response header.
            Assert.True(login.Headers.Contains("Token"));
        }
        [Fact]
        public async Task Warehouse_setup_gives_each_warehouse_without_zones_one_zone_with_its_three_staging_bins()
        {
            string bare = Unique("WH"), zoned = Unique("WH");
            long bareId = Warehouse(bare), zonedId = Warehouse(zoned);
            // The zoned warehouse gets its zone through Bin, while the bare one gets none.
            Bin(Unique("BIN"), zonedId);
            HttpClient client = await LoginAsync();

            await CallAsync(client, HttpMethod.Post, "/api/v2/Data/UpdateWarehouseBin");

            // SUBSTRING removes the bare code and the following space, leaving the three bin names
            // in code order; each bin must carry exactly one staging flag, and that flag must
            // match its name.
            Assert.Equal("Issuance Bin,Picking Bin,Receiving Bin", Scalar(@"SELECT GROUP_CONCAT(SUBSTRING(b.Code, LENGTH(@bare) + 2) ORDER BY b.Code) FROM a_zone z JOIN a_bin b ON b.ZoneId = z.ZoneId
                WHERE z.WarehouseId = @bareId AND z.Code = CONCAT(@bare, ' zone') AND b.IsActive = 1 AND (b.IsReceivingStaging + b.IsPickingStaging + b.IsIssuanceStaging) = 1
                AND b.IsReceivingStaging = (b.Code LIKE '%Receiving Bin') AND b.IsPickingStaging = (b.Code LIKE '%Picking Bin') AND b.IsIssuanceStaging = (b.Code LIKE '%Issuance Bin')", new { bare, bareId }));
            // The warehouse that already had a zone must be left with just that one zone.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_zone WHERE WarehouseId = @zonedId", new { zonedId }));
        }
        [Fact]
        public async Task Integration_zone_vendor_and_user_listings_answer_the_rows_asked_for()
        {
            Grant("Warehouse", "Create");
            Grant("MasterDataRegion", "Access");
            Grant("TransferIssuanceController", "Create");
            string wh = Unique("WH"), zone = Unique("Z"), vendor = Unique("VEN"), user = Unique("user");
            long warehouseId = Warehouse(wh);
            // The zone's description names the warehouse, but the listing is expected to return
            // the warehouse code itself.
            Insert("a_zone", new { WarehouseId = warehouseId, Code = zone, Description = "zone of " + wh, IsActive = 1, CreatedBy = 1 });
            Insert("a_vendor", new { CompanyId, Code = vendor, Description = "vendor " + vendor, IsActive = 1, CreatedBy = 1 });
            Insert("a_user", new { EntityId = 1, WarehouseId = warehouseId, UserGroupId, Username = user, Password = Unique("X"), IsActive = 1, CreatedBy = 1 });
            HttpClient client = await LoginAsync();

            JObject zones = await CallAsync(client, HttpMethod.Get, "/api/v1/Integration/MasterData/Zones?code=" + zone);
            Assert.True((bool)zones["success"], zones.ToString());
            // Single makes each listing return exactly one row for the code or username asked for.
            Assert.Equal(wh, (string)zones["zoneListing"].Single()["warehouse"]);
            JObject vendors = await CallAsync(client, HttpMethod.Get, "/api/v1/Integration/MasterData/Vendors?code=" + vendor);
            Assert.Equal("vendor " + vendor, (string)vendors["vendorListing"].Single()["description"]);
            JObject users = await CallAsync(client, HttpMethod.Get, "/api/v1/Integration/User/User?username=" + user);
            Assert.Equal(wh, (string)users["listing"].Single()["warehouseCode"]);
        }

        [Fact]
        public async Task File_upload_saves_every_file_of_a_multipart_post()
        {
            // Uploaded files are looked for in the uploads folder under the host's content root.
            string uploads = Path.Combine(Factory.Services.GetRequiredService<IWebHostEnvironment>().ContentRootPath, "uploads");
            string first = Unique("UP") + ".txt", second = Unique("UP") + ".txt";
            // Each part carries a form name and a file name, and the file name is the one the file
            // must be saved under.
            using var form = new MultipartFormDataContent { { new StringContent("one"), "first", first }, { new StringContent("two"), "second", second } };
            try
            {
                HttpResponseMessage posted = await Factory.CreateClient().PostAsync("/api/v2/File", form);

                Assert.True(posted.IsSuccessStatusCode, posted.StatusCode.ToString());
                // The first file's content is compared exactly; for the second, only its presence
                // is checked.
                Assert.Equal("one", File.ReadAllText(Path.Combine(uploads, first)));
                Assert.True(File.Exists(Path.Combine(uploads, second)), second + " was not saved");
            }
            finally
            {
                // The files are deleted in finally so a failed assertion leaves nothing behind;
                // File.Delete does not throw when a file was never written.
                File.Delete(Path.Combine(uploads, first));
                File.Delete(Path.Combine(uploads, second));
            }
        }

        [Fact]
        public async Task Item_master_dapper_listing_names_the_brand_group_unit_and_users_of_each_item()
        {
            // Reading Factory.Services builds the host before the static Read_Dapper call, since
            // no HTTP request is made.
            _ = Factory.Services;
            string code = Unique("SKU"), brand = Unique("BRD"), group = Unique("GRP");
            long brandId = Insert("a_item_brand", new { CompanyId, Code = brand, Description = brand, IsActive = 1, CreatedBy = 1 });
            long groupId = Insert("a_item_group", new { CompanyId, Code = group, Description = group, IsActive = 1, CreatedBy = 1 });
            // CreatedBy and UpdatedBy are both 1, and nothing sets a deactivating user.
            long item = Insert("a_item_master", new { Code = code, Description = code, EntityId = 1, ItemBrandId = brandId, ItemGroupId = groupId, IsActive = 1, IsStockItem = 1, CreatedBy = 1, UpdatedBy = 1, UpdatedDate = System.DateTime.Now });
            Insert("a_item_uom", new { CompanyId, ItemMasterId = item, Code = "PCS", Description = "PCS", Multiplier = 1, IsBase = 1, IsActive = 1, CreatedBy = 1 });

            JsonItemMastersListing listing = await MasterDataItemMaster.Read_Dapper(code, true);

            Assert.True(listing.Success, listing.Message);
            var view = Assert.Single(listing.ItemMasterListing);
            // The tuple is compared as a whole: brand and group codes, the PCS unit, "admin" for
            // both CreatedBy 1 and UpdatedBy 1, and an empty DeactivatedBy.
            Assert.Equal((brand, group, "PCS", "admin", "admin", ""), (view.ItemBrand, view.ItemGroup, view.ItemUOM, view.CreatedBy, view.UpdatedBy, view.DeactivatedBy));
        }
    }
}
