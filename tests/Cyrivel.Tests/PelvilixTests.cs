/*
 * Drives the pelvilix-facing routes end to end through a logged-in HTTP client and checks what
 * they leave in the SQL tables, the Mongo collections or the response JSON. Each test grants the
 * right its route needs, seeds its own rows through the JobTest helpers with codes from Unique,
 * then logs in, calls the route and asserts on counts of matching rows. All tests share one
 * CyrivelFactory through the xUnit collection, so rows written by one test stay in the database;
 * the queries filter on the test's own codes or ids so that other tests' rows are not counted.
 * Where part of the work can finish after the response, the test polls before asserting.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Cyrivel.Sync.Helpers;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using MongoDB.Bson;
using MongoDB.Driver;
using Newtonsoft.Json.Linq;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using Xunit;

namespace Cyrivel.Tests
{
    /// <summary>Pelvilix jobs.</summary>
    [Collection("Cyrivel")]
    public class PelvilixTests : JobTest
    {
        /// <summary>
        /// The factory is the Cyrivel collection fixture; the Mongo and upload tests below read
        /// services from it through the base class's Factory.
        /// </summary>
        public PelvilixTests(CyrivelFactory factory) : base(factory)
        {
        }

        [Fact]
        public async Task Item_master_creates_the_sku_with_its_attributes_pcs_uom_and_upc_and_refuses_one_without_upc()
        {
            // None of the brand, category, size or colour codes is seeded first, so the join below
            // can only match if the route writes those lookup rows itself.
            Grant("Quarovo_Item_Master", "Create");
            string code = Unique("PX"), brand = Unique("BR"), category = Unique("CAT"), size = Unique("SZ"), color = Unique("CL"), upc = Unique("U");
            HttpClient client = await LoginAsync();
            var item = new { ItemCode = code, ItemDescription = "desc", UPC = upc, ItemBrandCode = brand, ItemCategory = category, SizeCode = size, ColorCode = color, ItemFlagVSFA = true };

            // This call has no UPC and must come before the valid create. Because it uses the same
            // item code, running it after the create could fail as a duplicate and no longer prove
            // that a missing UPC is refused.
            JObject noUpc = await CallAsync(client, HttpMethod.Post, "/api/v1/pelvilix/MasterData/ItemMaster", new { ItemCode = code, ItemDescription = "desc", ItemBrandCode = brand, ItemCategory = category });
            // Item-master answers report each item under responseDetail; index 0 is the only item
            // sent here.
            Assert.False((bool)noUpc["responseDetail"][0]["success"]);

            JObject created = await CallAsync(client, HttpMethod.Post, "/api/v1/pelvilix/MasterData/ItemMaster", item);
            Assert.True((bool)created["responseDetail"][0]["success"], created.ToString());
            // Exactly one row has to pass every join. The item must carry isFA = 1 from the
            // ItemFlagVSFA = true sent above, link to the new brand, group, size and colour, have
            // a base PCS unit, and map the UPC as a barcode. If any piece is missing, the count
            // drops to 0.
            Assert.Equal(1L, Count(@"SELECT COUNT(*) FROM a_item_master m JOIN a_item_brand b ON b.ItemBrandId = m.ItemBrandId JOIN a_item_group g ON g.ItemGroupId = m.ItemGroupId
                JOIN a_item_size s ON s.ItemSizeId = m.ItemSizeId JOIN a_item_color c ON c.ItemColorId = m.ItemColorId
                JOIN a_item_uom u ON u.ItemMasterId = m.ItemMasterId AND u.Code = 'PCS' AND u.IsBase = 1 JOIN a_sku_barcode_map bc ON bc.ItemMasterId = m.ItemMasterId AND bc.Barcode = @upc
                WHERE m.Code = @code AND m.isFA = 1 AND b.Code = @brand AND g.Code = @category AND s.Code = @size AND c.Code = @color", new { code, upc, brand, category, size, color }));
        }

        [Fact]
        public async Task Mark_sold_pallet_issues_it_and_its_items_into_the_issuance_bin_and_refuses_it_a_second_time()
        {
            Grant("SERIAL", "UPDATE");
            string wh = Unique("WH"), pallet = Unique("PL");
            long warehouseId = Warehouse(wh);
            // The issuance flag gives the warehouse the bin that sold serials are expected to land
            // in; bin holds the stock before the sale.
            long issuance = Bin(Unique("ISS"), warehouseId, issuance: true);
            long bin = Bin(Unique("BIN"), warehouseId);
            var sku = Sku(Unique("SKU"));
            // The pallet serial is received, active and flagged IsPallet. The item serial on the
            // next line points to it through ParentSerialId, which is how selling the pallet is
            // expected to carry the item along.
            long palletId = Insert("a_item_serial", new { Serial = pallet, EncodedEPC = pallet, ItemMasterId = sku.Item, ItemUomId = sku.Uom, BinId = bin, Qty = 1, Packages = 1, IsPallet = 1, IsActive = 1, IsReceived = 1, CreatedBy = 1 });
            long itemId = Insert("a_item_serial", new { Serial = Unique("SN"), EncodedEPC = Unique("E"), ItemMasterId = sku.Item, ItemUomId = sku.Uom, BinId = bin, Qty = 1, ParentSerialId = palletId, IsActive = 1, IsReceived = 1, CreatedBy = 1 });
            HttpClient client = await LoginAsync();
            // Only the pallet's serial is sent; the child item is never named in the request.
            var sold = new { Warehouse = new { Code = wh }, ItemSerialList = new[] { new { SerialNo = pallet } } };

            JObject first = await CallAsync(client, HttpMethod.Put, "/api/v2/pelvilix/MarkSold/UpdateMarkSoldBySerials", sold);
            Assert.True((bool)first["success"], first.ToString());
            // A serial only counts as sold out if it is issued, picked, no longer received and
            // sitting in the issuance bin.
            string issued = "SELECT COUNT(*) FROM a_item_serial WHERE ItemSerialId = @id AND IsIssued = 1 AND IsPicked = 1 AND IsReceived = 0 AND BinId = @issuance";
            Assert.Equal(1L, Count(issued, new { id = palletId, issuance }));
            // The child may not be updated yet when the response returns, so the loop re-checks up
            // to 50 times at 100 ms (about 5 seconds) before the final assert. The pallet is
            // checked without waiting.
            for (int i = 0; i < 50 && Count(issued, new { id = itemId, issuance }) == 0; i++)
                await Task.Delay(100);
            Assert.Equal(1L, Count(issued, new { id = itemId, issuance }));

            // The same pallet is sent a second time and must now be refused, since it is already
            // issued.
            JObject again = await CallAsync(client, HttpMethod.Put, "/api/v2/pelvilix/MarkSold/UpdateMarkSoldBySerials", sold);
            Assert.False((bool)again["success"]);
        }

        [Fact]
        public async Task Mark_sold_takes_the_serial_off_the_summary_of_its_own_bin()
        {
            Grant("SERIAL", "UPDATE");
            string wh = Unique("WH"), serial = Unique("SN");
            long warehouseId = Warehouse(wh);
            // An issuance bin is seeded as in the pallet test, but its id is not checked here.
            Bin(Unique("ISS"), warehouseId, issuance: true);
            long bin = Bin(Unique("BIN"), warehouseId);
            var sku = Sku(Unique("SKU"));
            Serial(serial, sku, bin);
            // One summary row counts the serial in its own bin. After the sale, no summary row of
            // that bin may keep a count above 0.
            Insert("a_bin_summary", new { BinId = bin, ItemMasterId = sku.Item, ItemUomId = sku.Uom, Count = 1, IsActive = 1 });
            HttpClient client = await LoginAsync();

            JObject sold = await CallAsync(client, HttpMethod.Put, "/api/v2/pelvilix/MarkSold/UpdateMarkSoldBySerials", new { Warehouse = new { Code = wh }, ItemSerialList = new[] { new { SerialNo = serial } } });

            Assert.True((bool)sold["success"], sold.ToString());
            Assert.Equal(0L, Count("SELECT COUNT(*) FROM a_bin_summary WHERE BinId = @bin AND Count > 0", new { bin }));
        }

        [Fact]
        public async Task Stock_count_by_location_lists_its_bins_and_the_revamped_scan_adds_up_each_serials_count()
        {
            Grant("StockTake", "ApiRead");
            string warehouse = Unique("WH"), bin = Unique("BIN"), epc = Unique("EPC");
            long warehouseId = Warehouse(warehouse);
            // The ByLocation stock count gets one parameter row naming the new bin, which
            // GetStockCount is expected to list as its location.
            long countId = Insert("a_stock_count", new { WarehouseId = warehouseId, RefNo = Unique("SC"), Type = "ByLocation", IsActive = 1, CreatedBy = 1 });
            Insert("a_stock_count_parameter", new { StockCountId = countId, BinId = Bin(bin, warehouseId) });
            HttpClient client = await LoginAsync();

            JObject count = await CallAsync(client, HttpMethod.Put, "/api/v2/pelvilix/StockCount/GetStockCount", new { Warehouse = new { Code = warehouse }, DocType = "ByLocation" });
            Assert.True((bool)count["success"], count.ToString());
            // Single throws on zero or several locations, so this also asserts that exactly one
            // bin is listed.
            Assert.Equal(bin, (string)count["locations"].Single()["code"]);

            // Unlike GetStockCount, the revamp route takes the warehouse as a plain code string.
            // The identical RFID scan is posted twice.
            var scan = new { Warehouse = warehouse, ScannedSerialList = new[] { new { Serial = epc, Qty = 1, IsRFID = true } } };
            JObject first = await CallAsync(client, HttpMethod.Post, "/api/v2/pelvilix/StockCount/UpdateStockCountRevamp", scan);
            JObject again = await CallAsync(client, HttpMethod.Post, "/api/v2/pelvilix/StockCount/UpdateStockCountRevamp", scan);
            Assert.True((bool)first["success"] && (bool)again["success"], first.ToString() + again);
            // Two posts of Qty 1 for the same EPC must leave one entry with Count = 2 rather than
            // two entries. The scan never names a stock count, so matching StockCountId shows the
            // route found countId through the warehouse alone.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_stock_count_entry WHERE StockCountId = @countId AND EPC = @epc AND Count = 2 AND IsRFID = 1 AND WarehouseId = @warehouseId", new { countId, epc, warehouseId }));
        }

        [Fact]
        public async Task Sync_sys_logs_stores_the_device_logs_in_the_order_they_happened()
        {
            Grant("Sync", "Read");
            string device = Unique("DEV");
            HttpClient client = await LoginAsync();

            // The logs are sent out of order: LogId 2, dated an hour later, goes before LogId 1.
            JObject synced = await CallAsync(client, HttpMethod.Post, "/api/v2/pelvilix/Sync/SyncSysLogs", new
            {
                SysLogs = new[]
                {
                    new { LogId = 2, ErrorCode = "E2", DeviceId = device, Username = "admin", LogDate = "2026-12-14T02:00:00Z" },
                    new { LogId = 1, ErrorCode = "E1", DeviceId = device, Username = "admin", LogDate = "2026-12-14T01:00:00Z" }
                }
            });

            Assert.True((bool)synced["success"], synced.ToString());
            // IncomingData holds the device id, so LIKE picks this test's rows. The lowest
            // SystemExceptionLogId, the first row written, must carry Operation "1", so rows are
            // stored in LogDate order rather than the order sent.
            Assert.Equal("1", (string)Scalar("SELECT Operation FROM a_system_exception_log WHERE IncomingData LIKE @device ORDER BY SystemExceptionLogId LIMIT 1", new { device = "%" + device + "%" }));
            // Both logs must be stored, each flagged IsHHT.
            Assert.Equal(2L, Count("SELECT COUNT(*) FROM a_system_exception_log WHERE IncomingData LIKE @device AND IsHHT = 1", new { device = "%" + device + "%" }));
        }

        [Fact]
        public async Task Upc_detail_answers_the_item_of_the_scanned_barcode_in_pelvilix_and_valrito()
        {
            string code = Unique("SKU"), upc = Unique("U");
            var sku = Sku(code);
            // Scalar is used here to run an UPDATE. TrackByRFID = 1 is what isRfid must report
            // below.
            Scalar("UPDATE a_item_master SET TrackByRFID = 1, isFA = 0 WHERE ItemMasterId = @item", new { item = sku.Item });
            Insert("a_sku_barcode_map", new { ItemMasterId = sku.Item, ItemUomId = sku.Uom, Barcode = upc, CreatedBy = 1 });
            HttpClient client = await LoginAsync();

            // The same barcode lookup is run under two customer prefixes and must return the same
            // item for both.
            foreach (string customer in new[] { "pelvilix", "valrito" })
            {
                JObject detail = await CallAsync(client, HttpMethod.Get, "/api/v2/" + customer + "/Data/GetUpcDetail?code=" + upc);

                Assert.True((bool)detail["success"], customer + ": " + detail);
                Assert.Equal(code, (string)detail["sku"]["itemMasterCode"]);
                Assert.Equal(sku.Item, (long)detail["sku"]["itemMasterId"]);
                Assert.True((bool)detail["sku"]["isRfid"]);
            }
        }

        [Fact]
        public async Task Pos_details_and_mark_sold_read_and_write_the_serials_kept_in_mongo()
        {
            string pos = Unique("POS"), first = Unique("EPC"), second = Unique("EPC"), sku = Unique("SKU");
            // Mongo is resolved from the app's own container, so the seeded documents go to the
            // database the API reads.
            IMongoDatabase mongo = Factory.Services.CreateScope().ServiceProvider.GetRequiredService<IMongoDatabase>();
            // The POS is registered as an RFID reader whose Model is the pos id.
            mongo.GetCollection<BsonDocument>("a_rfid_reader").InsertOne(new BsonDocument { { "Model", pos }, { "BufferTime", 600 } });
            foreach (string epc in new[] { first, second })
            {
                // Each EPC gets a raw read at the POS plus a serial record that is not sold and is
                // dated a day back.
                mongo.GetCollection<BsonDocument>("a_rfid_raw").InsertOne(new BsonDocument { { "Epc", epc }, { "PosId", pos }, { "CreatedDate", DateTime.UtcNow }, { "WarehouseCode", "WH01" } });
                mongo.GetCollection<BsonDocument>("a_item_serial").InsertOne(new BsonDocument { { "Epc", epc }, { "ItemMasterCode", sku }, { "ItemUomCode", "PCS" }, { "IsSold", false }, { "UpdatedDate", DateTime.UtcNow.AddDays(-1) }, { "WarehouseCode", "WH01" }, { "CreatedDate", DateTime.UtcNow.AddDays(-1) } });
            }
            HttpClient client = await LoginAsync();

            JObject details = await CallAsync(client, HttpMethod.Get, "/api/v1/pelvilix/POSUpdate/GetPOSDetails", new { PosId = pos, StoreCode = "WH01", RefNo = "R1" });
            Assert.True((bool)details["success"], details.ToString());
            // OrderBy(x => x == second) sorts first (key false) before second (key true) whatever
            // order the API answers in, so only the set of EPCs is checked.
            Assert.Equal(new[] { first, second }, details["details"].Select(x => (string)x["epc"]).OrderBy(x => x == second));
            Assert.All(details["details"], x => Assert.Equal(sku, (string)x["itemCode"]));
            // After the details are read, no raw reads of this POS may be left in a_rfid_raw.
            Assert.Equal(0L, mongo.GetCollection<BsonDocument>("a_rfid_raw").CountDocuments(new BsonDocument("PosId", pos)));

            // Mark-sold goes through the Dorvanix route with the ApiKeyClient client, not the
            // logged-in one.
            JObject sold = await CallAsync(ApiKeyClient(), HttpMethod.Post, "/api/v2/Dorvanix/MarkSold/UpdateItemSerials", new
            {
                PosId = pos, Remark = "sale", SalesDate = DateTime.Today,
                Serials = new[] { new { Epc = first, ItemMasterCode = sku, Qty = 1, ItemWithEpc = 1 } }
            });
            Assert.True((bool)sold["success"], sold.ToString());
            // Single also fails if more than one serial document carries this EPC.
            BsonDocument stored = mongo.GetCollection<BsonDocument>("a_item_serial").Find(new BsonDocument("Epc", first)).Single();
            Assert.True(stored["IsSold"].AsBoolean);
            JObject byEpc = await CallAsync(ApiKeyClient(), HttpMethod.Get, "/api/v2/Dorvanix/MarkSold/GetEpcInformationsByEpc?epc=" + first + "&posId=" + pos);
            Assert.Equal(sku, (string)byEpc["serials"].Single()["itemMasterCode"]);
        }
        [Fact]
        public async Task Pos_update_of_serials_marks_the_serials_of_every_sale_in_the_posting_sold()
        {
            Grant("POSUpdate", "InventoryIn");
            string code = Unique("SKU"), first = Unique("E2800000000000"), second = Unique("E2800000000000");
            var sku = Sku(code);
            long bin = Bin(Unique("BIN"));
            Serial(first, sku, bin);
            Serial(second, sku, bin);

            // Each serial carries its own Remark, so the posting holds two sales, and both serials
            // must end up sold.
            JObject answer = await CallAsync(await LoginAsync(), HttpMethod.Post, "/api/v1/pelvilix/POSUpdate/UpdateItemSerials", new
            {
                Remark = "sales",
                Serials = new[] { new { Epc = first, ItemMasterCode = code, Qty = 1, Remark = Unique("S"), CreatedDate = DateTime.Today }, new { Epc = second, ItemMasterCode = code, Qty = 1, Remark = Unique("S"), CreatedDate = DateTime.Today } }
            });

            Assert.True((bool)answer["success"], answer.ToString());
            Assert.Equal(2L, Count("SELECT COUNT(*) FROM a_item_serial WHERE EncodedEPC IN (@first, @second) AND IsSold = 1", new { first, second }));
        }
        [Fact]
        public async Task M3_delivery_order_numbers_are_listed_for_the_requisition()
        {
            string rorn = Unique("RO");
            // One delivery for requisition rorn is seeded into the M3 endpoint the API reads, with
            // transfer number "DO" + rorn and destination W02. The using block disposes the plain
            // client after the seed.
            using (var m3 = new HttpClient())
            {
                HttpResponseMessage put = await m3.PostAsync("http://127.0.0.1:5101/_stub/Deliveries", Json(new[] { new { RORN = rorn, TRNR = "DO" + rorn, WHLO = "W01", TWLO = "W02" } }));
                Assert.True(put.IsSuccessStatusCode);
            }
            HttpClient client = await LoginAsync();

            JObject answer = await CallAsync(client, HttpMethod.Post, "/api/v1/pelvilix/OutboundApi/GetM3DO", new { MGRORN = rorn });
            Assert.True((bool)answer["success"], answer.ToString());
            JToken delivery = answer["details"].Single();
            // The M3 fields come back with lower-case mg-prefixed names.
            Assert.Equal("DO" + rorn, (string)delivery["mgtrnr"]);
            Assert.Equal("W02", (string)delivery["mgtwlo"]);
        }

        [Theory]
        [InlineData("SyncSkuBarcode?startId=0&fullSync=true&workingLocId=")]
        [InlineData("SyncItemMaster?startId=0&fullSync=true&workingLocId=")]
        [InlineData("GetSyncSummary?workingLocId=")]
        public async Task Sync_by_location_answers_not_found_for_a_location_without_a_brand(string route)
        {
            Grant("Sync", "Read");
            // The new warehouse has no brand linked to it, which is the case each route must
            // refuse.
            long warehouseId = Warehouse(Unique("WH"));
            HttpClient client = await LoginAsync();

            // Each route ends in workingLocId=, so appending the id fills that parameter.
            HttpResponseMessage response = await client.GetAsync("/api/v2/pelvilix/Sync/" + route + warehouseId);
            string text = await response.Content.ReadAsStringAsync();

            Assert.True(response.IsSuccessStatusCode, text);
            JToken answer = JToken.Parse(text);
            // Some of these routes answer a JSON string holding Base64 of compressed JSON. That
            // string is decoded and decompressed into the object; other routes answer the object
            // directly.
            if (answer.Type == JTokenType.String)
                answer = CompressionHelper.DecompressJson<JObject>(Convert.FromBase64String((string)answer));
            // Names are matched ignoring case so that both answer forms pass the same checks.
            Assert.False((bool)((JObject)answer).GetValue("success", StringComparison.OrdinalIgnoreCase), text);
            Assert.Equal("Warehouse brand not found", (string)((JObject)answer).GetValue("message", StringComparison.OrdinalIgnoreCase));
        }

        [Theory]
        [InlineData("POASN")]
        [InlineData("DODN")]
        public async Task Manual_post_by_file_posts_the_file_uploaded_for_the_order_and_answers_success(string kind)
        {
            Grant("POASNReceipt", "Create");
            string asnNo = Unique("ASN"), code = Unique("SKU");
            Sku(code);
            HttpClient client = await LoginAsync();
            // An ASN receiving order with one line of 2 units in carton CTN1 is created first,
            // because the posting needs its ReceivingId.
            JObject asn = await CallAsync(client, HttpMethod.Post, "/api/v1/pelvilix/Receiving/ReceivingOrder", new { WarehouseId = "WH01", DocType = "ASN", ReceivingRefNo = asnNo, DocDate = "20261214", OrderDate = "20261214",
                VendorId = Unique("VEN"), Details = new[] { new { LineNo = "1", ItemCode = code, Qty = 2, SupplierRefNo = Unique("PO"), CtnNumber = "CTN1" } } });
            Assert.True((bool)asn["responseDetail"][0]["success"], asn.ToString());
            long receivingId = (long)Scalar("SELECT ReceivingId FROM a_receiving WHERE ReceivingRefNo = @asnNo", new { asnNo });
            var workbook = new XSSFWorkbook();
            ISheet sheet = workbook.CreateSheet("Sheet1");
            // There is one header row and one data row. Columns E to G are left blank, so the
            // quantity 2 sits in column H, after order, line, item and package in A to D.
            string[][] rows = { new[] { "Order", "Line", "Item", "Package", "", "", "", "Qty" }, new[] { asnNo, "1", code, "CTN1", "", "", "", "2" } };
            for (int r = 0; r < rows.Length; r++)
                for (int c = 0; c < rows[r].Length; c++)
                    (sheet.GetRow(r) ?? sheet.CreateRow(r)).CreateCell(c).SetCellValue(rows[r][c]);
            using var file = new MemoryStream();
            // Passing true keeps the stream open after writing, so ToArray can still read it.
            workbook.Write(file, true);
            // The name kind_receivingId.xlsx ties the upload to the order. The path under the
            // content root's uploads folder is kept so that finally can delete the file.
            string name = kind + "_" + receivingId + ".xlsx", uploads = Path.Combine(Factory.Services.GetRequiredService<IWebHostEnvironment>().ContentRootPath, "uploads");
            using var form = new MultipartFormDataContent { { new ByteArrayContent(file.ToArray()), "file", name } };
            // The company's EnableIntegration value is saved, set to 1 for the posting, and put
            // back in finally, so the setting returns to what it was even when an assert fails.
            object integration = Scalar("SELECT EnableIntegration FROM a_company WHERE CompanyId = @CompanyId", new { CompanyId });
            Scalar("UPDATE a_company SET EnableIntegration = 1 WHERE CompanyId = @CompanyId", new { CompanyId });
            try
            {
                Assert.True((await client.PostAsync("/api/v2/File", form)).IsSuccessStatusCode);

                // The route name is built from kind, giving ManualPOASNPostByFile or
                // ManualDODNPostByFile; sht names the sheet and orderId picks the uploaded file.
                HttpResponseMessage posted = await client.PostAsync("/api/v2/pelvilix/Data/Manual" + kind + "PostByFile?sht=Sheet1&orderId=" + receivingId, null);

                string text = await posted.Content.ReadAsStringAsync();
                Assert.True(posted.IsSuccessStatusCode, text);
                Assert.True((bool)JObject.Parse(text)["success"], text);
            }
            finally
            {
                Scalar("UPDATE a_company SET EnableIntegration = @integration WHERE CompanyId = @CompanyId", new { integration, CompanyId });
                File.Delete(Path.Combine(uploads, name));
            }
        }
    }
}
