/*
 * Integration tests that drive inventory endpoints end to end through an HTTP client and then
 * check the database directly. Each test grants a module and action permission, seeds its rows
 * with unique codes so runs do not collide, logs in, calls one route and asserts on the JSON reply
 * and on counts or scalars read back with SQL. Refusal tests check that a request with one bad
 * line leaves nothing behind. Other tests check that data from another company never leaks into
 * the caller's results, or that background and analytic work produces the expected stored values.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Cyrivel.Core.V2.Models;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Cyrivel.Tests
{
    /// <summary>Inventory jobs inside a warehouse: disposal, stock count, inventory update, sync to devices.</summary>
    [Collection("Cyrivel")]
    public class InventoryTests : JobTest
    {
        /// <summary>
        /// Only passes the shared factory to the base class; the xUnit collection attribute above
        /// makes every test class in the "Cyrivel" collection share one fixture and run one after
        /// another rather than in parallel.
        /// </summary>
        public InventoryTests(CyrivelFactory factory) : base(factory)
        {
        }

        [Fact]
        public async Task Disposal_order_is_created_for_a_serial_in_stock()
        {
            // Each test grants only the permission pair its route needs before logging in, so the
            // call runs with that grant in place.
            Grant("Disposal", "Create");
            string wh = Unique("WH"), serial = Unique("SN"), reason = Unique("RS");
            long warehouseId = Warehouse(wh);
            long serialId = Serial(serial, Sku(Unique("SKU")), Bin(Unique("BIN"), warehouseId));
            // The reason row is scoped to the test's CompanyId and looked up by code, so the
            // request's Reason string must equal this Code.
            long reasonId = Insert("a_dispose_reason", new { CompanyId, Code = reason, Description = reason, IsActive = 1, CreatedBy = 1 });
            HttpClient client = await LoginAsync();

            JObject created = await CallAsync(client, HttpMethod.Post, "/api/v1/Disposal/CreateDisposalOrder", new
            {
                Warehouse = new { Code = wh },
                Reason = reason,
                Remark = "broken",
                ItemSerialList = new[] { new { SerialNo = serial, DisposeQty = 1 } }
            });

            Assert.True((bool)created["success"], created.ToString());
            // The join ties one disposal serial line to the seeded warehouse, serial and reason.
            // RefNo <> '' shows that the created order was given a reference number.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_disposal d JOIN a_disposal_serial s ON s.DisposalId = d.DisposalId WHERE d.WarehouseId = @warehouseId AND s.ItemSerialId = @serialId AND s.DisposeReasonId = @reasonId AND d.RefNo <> ''", new { warehouseId, serialId, reasonId }));
        }

        [Fact]
        public async Task Bridenix_disposal_refused_for_an_unknown_serial_leaves_the_listed_serial_in_stock()
        {
            Grant("Disposal", "Create");
            string wh = Unique("WH"), serial = Unique("SN"), reason = Unique("RS");
            long warehouseId = Warehouse(wh);
            long serialId = Serial(serial, Sku(Unique("SKU")), Bin(Unique("BIN"), warehouseId));
            // The reason exists, so the refusal can come only from the second, unknown serial in
            // the list.
            Insert("a_dispose_reason", new { CompanyId, Code = reason, Description = reason, IsActive = 1, CreatedBy = 1 });
            HttpClient client = await LoginAsync();

            JObject refused = await CallAsync(client, HttpMethod.Post, "/api/v1/bridenix/Disposal/CreateDisposalOrder", new
            {
                Warehouse = new { Code = wh },
                Reason = reason,
                Remark = "broken",
                ItemSerialList = new[] { new { SerialNo = serial, DisposeQty = 1 }, new { SerialNo = Unique("SN"), DisposeQty = 1 } }
            });

            Assert.False((bool)refused["success"], refused.ToString());
            // The whole request is rejected: the valid first serial is not flagged
            // IsDisposalTransit and gets no disposal line, so no partial disposal is written.
            Assert.Equal(0L, Count("SELECT COUNT(*) FROM a_item_serial WHERE ItemSerialId = @serialId AND IsDisposalTransit = 1", new { serialId }));
            Assert.Equal(0L, Count("SELECT COUNT(*) FROM a_disposal_serial WHERE ItemSerialId = @serialId", new { serialId }));
        }

        [Fact]
        public async Task Sync_lists_every_serial_with_its_bin_and_warehouse()
        {
            Grant("Data", "Synchronize");
            string wh = Unique("WH"), serial = Unique("SN"), bin = Unique("BIN");
            long warehouseId = Warehouse(wh);
            long serialId = Serial(serial, Sku(Unique("SKU")), Bin(bin, warehouseId));
            HttpClient client = await LoginAsync();

            JObject synced = await CallAsync(client, HttpMethod.Get, "/api/v1/Sync/SyncAllSerials");

            Assert.True((bool)synced["success"], synced.ToString());
            // Single both finds the seeded serial among all synced rows and fails if it appears
            // more than once.
            JToken row = synced["serials"].Single(x => (string)x["serial"] == serial);
            Assert.Equal(serialId, (long)row["itemSerialId"]);
            Assert.Equal(bin, (string)row["binCode"]);
            Assert.Equal(wh, (string)row["warehouseCode"]);
        }
        /// <summary>
        /// The same isolation check runs on three sync routes, each needing a different permission
        /// pair, which the test grants from its parameters.
        /// </summary>
        [Theory]
        [InlineData("/api/v2/Sync/SyncAllSerials", "v2_Standard_Sync", "GET")]
        [InlineData("/api/v1/Sync/SyncAllSerials", "Data", "Synchronize")]
        [InlineData("/api/v2/pelvilix/Sync/SyncAllSerials", "Sync", "Read")]
        public async Task Sync_lists_the_callers_serials_and_not_another_companys(string route, string module, string action)
        {
            Grant(module, action);
            string ours = Unique("SN"), theirs = Unique("SN");
            // Our serial goes into a fresh warehouse and bin of the logged-in company through the
            // helpers.
            Serial(ours, Sku(Unique("SKU")), Bin(Unique("BIN"), Warehouse(Unique("WH"))));
            var other = OtherCompany();
            // The other company's serial is inserted directly with that company's item, uom, bin
            // and entity, so only ownership separates it from ours.
            Insert("a_item_serial", new { Serial = theirs, EncodedEPC = theirs, ItemMasterId = other.Sku.Item, ItemUomId = other.Sku.Uom, BinId = other.Bin, Qty = 1, IsActive = 1, IsReceived = 1, CreatedBy = 1, EntityId = other.Entity });
            HttpClient client = await LoginAsync();

            JObject synced = await CallAsync(client, HttpMethod.Get, route);

            Assert.True((bool)synced["success"], synced.ToString());
            // Contains and DoesNotContain together prove the reply is filtered by company rather
            // than merely empty or complete.
            Assert.Contains(synced["serials"], x => (string)x["serial"] == ours);
            Assert.DoesNotContain(synced["serials"], x => (string)x["serial"] == theirs);
        }
        [Fact]
        public async Task Inventory_update_sets_the_counted_qty_and_records_an_adjustment()
        {
            Grant("Inventory", "UpdateInventory");
            string wh = Unique("WH"), serial = Unique("SN");
            long warehouseId = Warehouse(wh);
            var sku = Sku(Unique("SKU"));
            long bin = Bin(Unique("BIN"), warehouseId);
            // Inserted directly rather than through Serial so the starting Qty is 10, giving the
            // update something to lower.
            long serialId = Insert("a_item_serial", new { Serial = serial, EncodedEPC = serial, ItemMasterId = sku.Item, ItemUomId = sku.Uom, BinId = bin, Qty = 10, IsActive = 1, IsReceived = 1, CreatedBy = 1 });
            HttpClient client = await LoginAsync();

            JObject updated = await CallAsync(client, HttpMethod.Put, "/api/v1/Inventory/UpdateInventory", new
            {
                Warehouse = new { Code = wh },
                ItemSerialList = new[] { new { SerialNo = serial, AdjustedQty = 7, ItemMasterId = sku.Item, BinId = bin } }
            });

            Assert.True((bool)updated["success"], updated.ToString());
            // The counted quantity replaces the stored one, 10 becoming 7, rather than being added
            // to it.
            Assert.Equal(7m, Scalar("SELECT Qty FROM a_item_serial WHERE ItemSerialId = @serialId", new { serialId }));
            // Exactly one 'Inventory Adjustment' transaction is expected for this item in this
            // warehouse, so one changed serial yields one transaction row.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_item_tran WHERE TranType = 'Inventory Adjustment' AND ItemMasterId = @item AND TransactionWarehouseId = @warehouseId", new { item = sku.Item, warehouseId }));
        }

        [Fact]
        public async Task Inventory_update_refused_for_a_later_unknown_serial_keeps_the_earlier_serials_qty()
        {
            Grant("Inventory", "UpdateInventory");
            string wh = Unique("WH"), serial = Unique("SN");
            long warehouseId = Warehouse(wh);
            var sku = Sku(Unique("SKU"));
            long bin = Bin(Unique("BIN"), warehouseId);
            long serialId = Insert("a_item_serial", new { Serial = serial, EncodedEPC = serial, ItemMasterId = sku.Item, ItemUomId = sku.Uom, BinId = bin, Qty = 10, IsActive = 1, IsReceived = 1, CreatedBy = 1 });
            HttpClient client = await LoginAsync();

            JObject refused = await CallAsync(client, HttpMethod.Put, "/api/v1/Inventory/UpdateInventory", new
            {
                Warehouse = new { Code = wh },
                ItemSerialList = new[] { new { SerialNo = serial, AdjustedQty = 7, ItemMasterId = sku.Item, BinId = bin }, new { SerialNo = Unique("SN"), AdjustedQty = 1, ItemMasterId = sku.Item, BinId = bin } }
            });

            Assert.False((bool)refused["success"], refused.ToString());
            // Qty still 10 and no adjustment transaction together show the update is all or
            // nothing across the list.
            Assert.Equal(10m, Scalar("SELECT Qty FROM a_item_serial WHERE ItemSerialId = @serialId", new { serialId }));
            Assert.Equal(0L, Count("SELECT COUNT(*) FROM a_item_tran WHERE TranType = 'Inventory Adjustment' AND ItemMasterId = @item", new { item = sku.Item }));
        }

        [Fact]
        public async Task Stock_count_records_an_entry_for_a_counted_serial_of_the_open_count()
        {
            Grant("Stock_Take", "Update");
            string wh = Unique("WH"), serial = Unique("SN"), type = Unique("T");
            long warehouseId = Warehouse(wh);
            long bin = Bin(Unique("BIN"), warehouseId);
            long serialId = Serial(serial, Sku(Unique("SKU")), bin);
            // The open count is matched by warehouse and Type, so the request's StockCountType
            // must equal this Type.
            long countId = Insert("a_stock_count", new { CompanyId, WarehouseId = warehouseId, Type = type, RefNo = Unique("SC"), IsActive = 1, CreatedBy = 1 });
            HttpClient client = await LoginAsync();

            JObject posted = await CallAsync(client, HttpMethod.Post, "/api/v1/StockCount/UpdateStockCount", new
            {
                Warehouse = new { Code = wh },
                StockCountType = type,
                ItemSerialList = new[] { new { SerialNo = serial, CountedQty = 1 } }
            });
            Assert.True((bool)posted["success"], posted.ToString());

            // The count is written by a background thread after the answer.
            const string entry = "SELECT COUNT(*) FROM a_stock_count_entry WHERE StockCountId = @countId AND ItemSerialId = @serialId AND BinId = @bin AND Count = 1 AND ScannedBy = 1";
            // Polls up to 50 times with 200 ms between checks, about 10 seconds in all, and stops
            // as soon as the entry appears.
            for (int i = 0; i < 50 && Count(entry, new { countId, serialId, bin }) == 0; i++)
                await Task.Delay(200);
            // A final check after the loop turns a timeout into a normal assertion failure with
            // the count shown.
            Assert.Equal(1L, Count(entry, new { countId, serialId, bin }));
        }
        [Fact]
        public async Task Loose_stock_count_is_refused_when_the_warehouse_has_no_bin_of_the_remarks_type_and_writes_nothing()
        {
            Grant("StockCount", "Update");
            // The warehouse gets no bins at all, so no bin of any type, the remark's included,
            // exists in it.
            long warehouseId = Warehouse(Unique("WH"));
            var sku = Sku(Unique("SKU"));
            // PlanEndDate is set one day after now.
            long countId = Insert("a_stock_count", new { CompanyId, WarehouseId = warehouseId, Type = Unique("T"), RefNo = Unique("SC"), IsActive = 1, PlanEndDate = System.DateTime.Now.AddDays(1), CreatedBy = 1 });
            HttpClient client = await LoginAsync();

            JObject posted = await CallAsync(client, HttpMethod.Post, "/api/v2/aps/StockCount/UpdateLooseStockCount", new
            {
                StockCountId = countId,
                WarehouseId = warehouseId,
                Remark = "SALES_RETURN",
                SkuDetailList = new[] { new { ItemMasterId = sku.Item, ItemUomId = sku.Uom, ScannedQty = 3 } }
            });

            Assert.False((bool)posted["success"], posted.ToString());
            // On refusal no count entry is written and no serial is created for the SKU.
            Assert.Equal(0L, Count("SELECT COUNT(*) FROM a_stock_count_entry WHERE StockCountId = @countId", new { countId }));
            Assert.Equal(0L, Count("SELECT COUNT(*) FROM a_item_serial WHERE ItemMasterId = @item", new { item = sku.Item }));
        }
        [Fact]
        public async Task Stock_adjustment_is_recorded_with_its_serial_lines_under_the_new_adjustment()
        {
            Grant("Stock", "Adjustment");
            // The SA adjustment type is inserted only when no active one exists, so repeated runs
            // do not add duplicates and a type already present keeps its own ApprovalLevel.
            if (Scalar("SELECT AdjustmentTypeId FROM a_adjustment_type WHERE Code = 'SA' AND IsActive = 1") == null)
                Insert("a_adjustment_type", new { Code = "SA", Description = "Stock adjustment", ApprovalLevel = 2, IsActive = 1, CreatedBy = 1 });
            string serial = Unique("SN"), counting = Unique("CNT");
            long warehouseId = Warehouse(Unique("WH"));
            var sku = Sku(Unique("SKU"));
            long bin = Bin(Unique("BIN"), warehouseId);
            // missing is created before found, so it has the lower ItemSerialId, which fixes the
            // order used in the GROUP_CONCAT check below.
            long missing = Serial(serial, sku, bin), found = Serial(Unique("SN"), sku, bin);
            HttpClient client = await LoginAsync();

            JObject adjusted = await CallAsync(client, HttpMethod.Post, "/api/v2/pelvilix/Adjustment/CreateStockAdjustment", new
            {
                WarehouseId = warehouseId,
                CountingReferenceCode = counting,
                SerialList = new object[] { new { ItemSerialId = missing, Serial = serial, Qty = 1, IsDeleted = true }, new { ItemSerialId = found, Qty = 1, IsDeleted = false } }
            });

            Assert.True((bool)adjusted["success"], adjusted.ToString());
            // A new adjustment starts at approval level 0 and needs at least one level: with the
            // inserted type's ApprovalLevel 2 the total is GREATEST(2, 1) = 2, and a type with
            // level 0 would still give 1.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_adjustment WHERE CountingReferenceCode = @counting AND WarehouseId = @warehouseId AND CurrentApprovalLevel = 0 AND TotalApprovalLevel = GREATEST((SELECT ApprovalLevel FROM a_adjustment_type WHERE Code = 'SA' AND IsActive = 1 LIMIT 1), 1)", new { counting, warehouseId }));
            // "0,1" means the deleted serial is written with NewQty 0 and the found one with
            // NewQty 1, ordered by ItemSerialId as created.
            Assert.Equal("0,1", Scalar(@"SELECT GROUP_CONCAT(CAST(s.NewQty AS UNSIGNED) ORDER BY s.ItemSerialId) FROM a_adjustment a JOIN a_adjustment_serial s ON s.AdjustmentId = a.AdjustmentId
                WHERE a.CountingReferenceCode = @counting AND s.ItemSerialId IN (@missing, @found)", new { counting, missing, found }));

            // A serial registered after the first adjustment is known to the next one.
            long later = Serial(Unique("SN"), sku, bin);
            // The second call uses a new counting reference and only the serial created after the
            // first call, which must be accepted.
            JObject again = await CallAsync(client, HttpMethod.Post, "/api/v2/pelvilix/Adjustment/CreateStockAdjustment", new
            {
                WarehouseId = warehouseId,
                CountingReferenceCode = Unique("CNT"),
                SerialList = new object[] { new { ItemSerialId = later, Qty = 1, IsDeleted = false } }
            });
            Assert.True((bool)again["success"], again.ToString());
        }
        [Fact]
        public async Task Warehouse_delta_sync_sends_only_serials_changed_since_the_last_sync_unless_full()
        {
            Grant("Sync", "Read");
            string wh = Unique("WH"), bin = Unique("BIN"), older = Unique("SN"), newer = Unique("SN");
            long binId = Bin(bin, Warehouse(wh));
            var sku = Sku(Unique("SKU"));
            // The older serial carries created and received dates in 2020, before the 2024-01-01
            // syncTime of the route.
            Insert("a_item_serial", new { Serial = older, EncodedEPC = older, ItemMasterId = sku.Item, ItemUomId = sku.Uom, BinId = binId, Qty = 1, IsActive = 1, IsReceived = 1, CreatedBy = 1, CreatedDate = new System.DateTime(2020, 1, 1), ReceivedDate = new System.DateTime(2020, 1, 2) });
            // The newer serial is created through the helper without explicit dates, so it counts
            // as changed after the sync time.
            Serial(newer, sku, binId);
            HttpClient client = await LoginAsync();
            // syncTime and warehouse are fixed in one route and only fullSync changes between the
            // two calls below.
            string route = "/api/v2/pelvilix/Sync/SyncItemSerialByWarehouse?syncTime=2024-01-01T00:00:00&warehouse=" + wh;

            JObject delta = await CallAsync(client, HttpMethod.Get, route + "&fullSync=false");
            // Single asserts the delta reply holds exactly one serial, so the older one is left
            // out.
            JToken row = delta["serialLists"].Single();
            Assert.Equal(newer, (string)row["serial"]);
            Assert.Equal(bin, (string)row["bin"]);
            Assert.Equal(wh, (string)row["warehouse"]);
            Assert.Equal("PCS", (string)row["uom"]);

            JObject full = await CallAsync(client, HttpMethod.Get, route + "&fullSync=true");
            // Both sides are sorted so the check ignores reply order: a full sync returns the
            // older and the newer serial together.
            Assert.Equal(new[] { newer, older }.OrderBy(x => x), full["serialLists"].Select(x => (string)x["serial"]).OrderBy(x => x));
        }
        [Fact]
        public async Task Integration_marks_the_listed_disposal_orders_posted_and_leaves_the_others()
        {
            long warehouseId = Warehouse(Unique("WH"));
            // posted is inserted before pending, so it has the lower DisposalId and comes first in
            // the "1,0" check.
            long posted = Insert("a_disposal", new { WarehouseId = warehouseId, RefNo = Unique("DISP"), IsActive = 1, CreatedBy = 1 });
            long pending = Insert("a_disposal", new { WarehouseId = warehouseId, RefNo = Unique("DISP"), IsActive = 1, CreatedBy = 1 });
            HttpClient client = await LoginAsync();

            // The body is a bare array of disposal ids; only posted is listed.
            JObject answer = await CallAsync(client, HttpMethod.Post, "/api/v1/Integration/Inventory/UpdateDisposalOrder", new[] { posted });

            Assert.True((bool)answer["success"], answer.ToString());
            // "1,0" shows only the listed order gets IsPosted set and the pending one is
            // untouched.
            Assert.Equal("1,0", Scalar("SELECT GROUP_CONCAT(CAST(IsPosted AS UNSIGNED) ORDER BY DisposalId) FROM a_disposal WHERE DisposalId IN (@posted, @pending)", new { posted, pending }));
            // Marking posted also records who posted it and when.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_disposal WHERE DisposalId = @posted AND PostedBy = 1 AND PostedDate IS NOT NULL", new { posted }));
        }
        [Fact]
        public async Task Integration_pos_return_of_an_article_adds_to_the_callers_stock_and_not_to_another_companys()
        {
            string store = Unique("WH"), article = Unique("ART");
            var sku = Sku(article);
            // Another company stocks the same article code; its row was written first.
            long otherCompany = Insert("a_company", new { Code = Unique("CO"), Name = "other", IsActive = 1, CreatedBy = 1 });
            long otherEntity = Insert("a_entity", new { EntityGroupId = Insert("a_entity_group", new { CompanyId = otherCompany, Code = Unique("EG"), Description = "other", IsActive = 1, CreatedBy = 1 }), Code = Unique("EN"), Description = "other", IsActive = 1, CreatedBy = 1 });
            long otherWarehouse = Insert("a_warehouse", new { EntityId = otherEntity, RegionId = 1, Code = Unique("WH"), Description = "other", IsActive = 1, IsTrackInventory = 1, CreatedBy = 1 });
            long otherBin = Insert("a_bin", new { ZoneId = Insert("a_zone", new { WarehouseId = otherWarehouse, Code = Unique("Z"), Description = "other", IsActive = 1, CreatedBy = 1 }), BinTypeId = 1, Code = Unique("BIN"), Description = "other", IsActive = 1, CreatedBy = 1, CompanyId = otherCompany });
            long otherItem = Insert("a_item_master", new { Code = article, Description = article, EntityId = otherEntity, IsActive = 1, IsStockItem = 1, CreatedBy = 1 });
            long otherUom = Insert("a_item_uom", new { CompanyId = otherCompany, ItemMasterId = otherItem, Code = "PCS", Description = "PCS", Multiplier = 1, IsBase = 1, IsActive = 1, CreatedBy = 1 });
            // Both serials use the article code as EncodedEPC and start at Qty 5, so the code
            // alone cannot tell the companies apart.
            long theirs = Insert("a_item_serial", new { Serial = Unique("S"), EncodedEPC = article, ItemMasterId = otherItem, ItemUomId = otherUom, BinId = otherBin, Qty = 5, IsActive = 1, IsReceived = 1, CreatedBy = 1, EntityId = otherEntity });
            long ours = Insert("a_item_serial", new { Serial = Unique("S"), EncodedEPC = article, ItemMasterId = sku.Item, ItemUomId = sku.Uom, BinId = Bin(Unique("BIN"), Warehouse(store)), Qty = 5, IsActive = 1, IsReceived = 1, CreatedBy = 1, EntityId = 1 });

            // This route is called with the API-key client rather than a logged-in one, so the
            // caller's company follows from that client.
            JObject answer = await CallAsync(ApiKeyClient(), HttpMethod.Post, "/api/v1/integration/POSUpdate/UpdatePOSTransaction", new
            {
                StoreCode = store, POSId = "POS1", RefNo = Unique("RT"), SalesDate = System.DateTime.Now.ToString("yyyyMMdd"), SalesTime = "10:00:00", IsReturn = true,
                Details = new[] { new { EPC = "", ItemCode = article, Quantity = 2 } }
            });

            Assert.True((bool)answer["success"], answer.ToString());
            // Ordered by ItemSerialId, theirs first: the return of 2 raises ours from 5 to 7 and
            // leaves theirs at 5.
            Assert.Equal("5,7", Scalar("SELECT GROUP_CONCAT(FLOOR(Qty) ORDER BY ItemSerialId) FROM a_item_serial WHERE ItemSerialId IN (@theirs, @ours)", new { theirs, ours }));
        }
        [Fact]
        public async Task Analytics_process_of_a_day_counts_the_days_orders_and_keeps_the_last_completed_stock_count()
        {
            Grant("Picking", "CreateShipmentOrder");
            string wh = Unique("WH"), sku = Unique("SKU"), countNo = Unique("SC");
            long warehouseId = Warehouse(wh);
            var item = Sku(sku);
            // A completed stock count is seeded for the warehouse so the analytic snapshot has a
            // last count to report.
            Insert("a_stock_count", new { CompanyId, WarehouseId = warehouseId, RefNo = countNo, Description = countNo, IsActive = 1, IsCompleted = 1, CompletedBy = 1, CompletedDate = System.DateTime.Now, CreatedBy = 1 });
            // The complete row holds SystemQty 2 and CountedQty 1, which drives the 50 accuracy
            // expected below.
            Insert("a_stock_count_complete", new { StockCountId = Scalar("SELECT StockCountId FROM a_stock_count WHERE RefNo = @countNo", new { countNo }), ItemMasterIdId = item.Item, ItemUomId = item.Uom, SystemQty = 2, CountedQty = 1 });
            HttpClient client = await LoginAsync();
            JObject ordered = await CallAsync(client, HttpMethod.Post, "/api/v1/Picking/CreateShipmentOrder", new
            {
                OrderNo = Unique("SO"), Warehouse = new { Code = wh }, OrderDetails = new[] { new { ItemMasterCode = sku, ItemUomCode = "PCS", OrderQty = 1 } }
            });
            Assert.True((bool)ordered["success"], ordered.ToString());
            // The date is read after the order is created and used both for the process call and
            // for reading back the day's row.
            System.DateTime today = System.DateTime.Now;

            // Process is called with a raw PostAsync and no body, and success is judged by the
            // HTTP status rather than a JSON flag.
            HttpResponseMessage processed = await client.PostAsync($"/api/v1/Analytic/Process?year={today.Year}&month={today.Month}&day={today.Day}", null);

            Assert.True(processed.IsSuccessStatusCode, await processed.Content.ReadAsStringAsync());
            // The day row is keyed by the real year, month and day; the snapshot row below uses 0
            // for all three.
            JObject day = JObject.Parse((string)Scalar("SELECT Data FROM a_analytic WHERE WarehouseId = @warehouseId AND Type = 'Warehouse' AND Year = @Year AND Month = @Month AND Day = @Day", new { warehouseId, today.Year, today.Month, today.Day }));
            JObject snapshot = JObject.Parse((string)Scalar("SELECT Data FROM a_analytic WHERE WarehouseId = @warehouseId AND Type = 'Warehouse' AND Year = 0 AND Month = 0 AND Day = 0", new { warehouseId }));
            // The single shipment order created above gives TotalOrder 1 in the day's Backorder
            // figures.
            Assert.Equal(1, (int)day["Backorder"]["TotalOrder"]);
            Assert.Equal(countNo, (string)snapshot["LastStockCount"]["RefNo"]);
            // 1 counted out of 2 expected gives 1 / 2 × 100 = 50.
            Assert.Equal(50m, (decimal)snapshot["LastStockCount"]["AccuracyPercentage"]);
        }
        [Fact]
        public async Task Analytics_process_writes_the_stock_summary_of_a_warehouse_whose_item_has_a_minimum_stock_level()
        {
            string sku = Unique("SKU");
            long warehouseId = Warehouse(Unique("WH"));
            // Scalar runs the UPDATE here and its result is ignored; the item's minimum stock
            // level becomes 5.
            Scalar("UPDATE a_item_master SET MinStockLevel = 5 WHERE ItemMasterId = @Item", new { Sku(sku).Item });
            HttpClient client = await LoginAsync();
            System.DateTime today = System.DateTime.Now;

            HttpResponseMessage processed = await client.PostAsync($"/api/v1/Analytic/Process?year={today.Year}&month={today.Month}&day={today.Day}", null);

            Assert.True(processed.IsSuccessStatusCode, await processed.Content.ReadAsStringAsync());
            // Only Year = 0 is filtered, which selects the warehouse's snapshot row rather than a
            // dated one.
            JObject snapshot = JObject.Parse((string)Scalar("SELECT Data FROM a_analytic WHERE WarehouseId = @warehouseId AND Type = 'Warehouse' AND Year = 0", new { warehouseId }));
            // The item has a minimum of 5 and no serial in stock, so its code is expected among
            // the out-of-stock details.
            Assert.Contains(sku, snapshot["StockSummary"]["OutOfStock"]["Details"].Select(x => (string)x["Code"]));
        }
        [Fact]
        public async Task Integration_inventory_update_deactivates_a_serial_only_in_the_named_warehouse()
        {
            Grant("INVENTORY", "Update");
            string wh = Unique("WH"), other = Unique("WH"), serial = Unique("SN");
            long serialId = Serial(serial, Sku(Unique("SKU")), Bin(Unique("BIN"), Warehouse(wh)));
            // The second warehouse exists but holds no bin for the serial.
            Warehouse(other);
            HttpClient client = await LoginAsync();

            JObject elsewhere = await CallAsync(client, HttpMethod.Put, "/api/v1/Integration/Inventory/UpdateInventorySerials", new { Updates = new[] { new { WarehouseCode = other, Serials = new[] { serial } } } });
            // Each update gets its own entry in responseDetail; naming the other warehouse fails
            // for this serial.
            Assert.False((bool)elsewhere["responseDetail"][0]["success"], elsewhere.ToString());
            // After the failed call the serial is still active.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_item_serial WHERE ItemSerialId = @serialId AND IsActive = 1", new { serialId }));

            JObject updated = await CallAsync(client, HttpMethod.Put, "/api/v1/Integration/Inventory/UpdateInventorySerials", new { Updates = new[] { new { WarehouseCode = wh, Serials = new[] { serial } } } });
            Assert.True((bool)updated["responseDetail"][0]["success"], updated.ToString());
            // Naming the serial's own warehouse deactivates it.
            Assert.Equal(0L, Count("SELECT COUNT(*) FROM a_item_serial WHERE ItemSerialId = @serialId AND IsActive = 1", new { serialId }));
        }

        [Fact]
        public async Task Bin_check_counts_the_weight_of_a_bin_summary_once_whatever_the_pallets_in_the_bin()
        {
            string bin = Unique("BIN");
            long binId = Bin(bin);
            // The bin type is given MaxWeight 100 and attached to the bin below.
            long binType = Insert("a_bin_type", new { Code = bin, Description = bin, MaxWeight = 100, IsActive = 1, CreatedBy = 1 });
            Scalar("UPDATE a_bin SET BinTypeId = @binType WHERE BinId = @binId", new { binType, binId });
            var sku = Sku(Unique("SKU"));
            // The BOX uom weighs 2 per unit with multiplier 1.
            long uom = Insert("a_item_uom", new { CompanyId, ItemMasterId = sku.Item, Code = "BOX", Description = "BOX", Multiplier = 1, Weight = 2, IsActive = 1, CreatedBy = 1 });
            // The summary holds 3 BOX units, so its weight is 3 × 2 = 6.
            Insert("a_bin_summary", new { BinId = binId, ItemMasterId = sku.Item, ItemUomId = uom, Count = 3, IsActive = 1 });
            // Two pallet serials sit in the bin without item or uom, so they add no weight of
            // their own.
            foreach (string pallet in new[] { Unique("PL"), Unique("PL") })
                Insert("a_item_serial", new { Serial = pallet, EncodedEPC = pallet, BinId = binId, Qty = 1, IsPallet = 1, IsActive = 1, IsReceived = 1, CreatedBy = 1, EntityId = 1 });
            HttpClient client = await LoginAsync();

            JObject checkedBin = await CallAsync(client, HttpMethod.Get, $"/api/v2/hht/General/CheckBin?WarehouseId={WarehouseId}&Code={bin}");

            Assert.True((bool)checkedBin["success"], checkedBin.ToString());
            // The weight is 6 with two pallets in the bin, so the summary is counted once rather
            // than once per pallet.
            Assert.Equal(6m, (decimal)checkedBin["bins"][0]["currentWeight"]);
        }

        [Fact]
        public void Failed_summary_update_is_logged_with_its_summaries_in_chunks_of_five_or_a_hundred()
        {
            // The value of Factory.Services is discarded; only reading it matters before LogHelper
            // writes to the database.
            _ = Factory.Services;
            string action = Unique("ACT");
            // A unique Action lets the count below see only the rows this test wrote.
            var logger = new Cyrivel.Core.V2.Helpers.LogHelper { Action = action, Username = "admin" };

            logger.LogUpdateSummaryException(new System.Exception("summary failed"), Enumerable.Range(1, 7).Select(i => new SummaryModel { ItemMasterId = i, TotalQty = 1 }).ToList());
            logger.LogUpdateSummaryException(new System.Exception("summary failed"), new List<SummaryModelSimple> { new SummaryModelSimple { ItemMasterId = 1, TotalQty = 1 } });

            // Three rows are expected: the seven summaries split into a chunk of five and a chunk
            // of two, and the single simple summary gives one row.
            Assert.Equal(3L, Count("SELECT COUNT(*) FROM a_system_exception_log WHERE `Function` = @action AND Operation = 'UpdateSummary' AND Error LIKE '%summary failed%'", new { action }));
        }
    }
}
