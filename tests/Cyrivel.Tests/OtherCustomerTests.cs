/*
 * Integration tests that call the HTTP routes of several customer integrations, plus
 * proof-of-concept and demo routes, on the test host, then check the answers and the database rows
 * the routes leave behind. Each test builds its data with the JobTest helpers (warehouses, bins,
 * SKUs, serials, orders) or with direct inserts, then gets an API-key client, a logged-in client
 * or a bare client. It calls one or more routes and asserts on the JSON answer and on SQL counts.
 * The class is in the "Cyrivel" xUnit collection, so it shares that collection's fixture, and its
 * tests do not run in parallel with other tests in the collection. Unique codes keep the rows of
 * one test apart from those of every other test in the shared database. Some tests start a local
 * Recorder HTTP server to answer as an external ERP, and EventuallyAsync waits for work that
 * finishes after a route has answered.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Cyrivel.Tests
{
    /// <summary>Jobs of the smaller customer integrations (APS, DSR, JALNOTO, Valrito, Ocean, GARVONIA, WELVELIA, BRIDENIX, Obrinor, Rennotra) and the POC/demo routes.</summary>
    [Collection("Cyrivel")]
    public class OtherCustomerTests : JobTest
    {
        public OtherCustomerTests(CyrivelFactory factory) : base(factory)
        {
        }

        /// <summary>
        /// Polls a condition for work that is still running after the HTTP answer, such as
        /// summaries recalculated in the background or ERP posts. It gives up after about ten
        /// seconds (50 waits of 200 ms) and returns the last result, so the caller's Assert.True
        /// fails only if the condition never became true in that window.
        /// </summary>
        private static async Task<bool> EventuallyAsync(Func<bool> condition)
        {
            // The `i < 50` test comes first and short-circuits, so the condition runs at most 50
            // times in the loop. On a condition that stays false, the waits total 50 × 200 ms = 10
            // s.
            for (int i = 0; i < 50 && !condition(); i++)
                await Task.Delay(200);
            // One last evaluation after the loop. The loop can end on the count limit without
            // having seen the condition become true, and this check still catches a change that
            // happened during the final delay.
            return condition();
        }

        /// <summary>
        /// Item master create works as an upsert keyed on the item code: the first call writes the
        /// item and its PCS and CTN units with their barcodes, and a second call with the same code
        /// updates the item in place.
        /// </summary>
        [Fact]
        public async Task Aps_item_master_creates_the_item_with_its_base_and_carton_uoms_and_their_barcodes_then_updates_it()
        {
            // Two separate unique barcodes, so each unit's barcode map row can be matched to its
            // own unit.
            string code = Unique("APS"), group = Unique("MFG"), pcsBarcode = Unique("B"), ctnBarcode = Unique("B");
            HttpClient client = ApiKeyClient();
            // Builds one detail row. Every row carries the same ItemCode, so all rows describe one
            // item, and BaseUOM is "PCS" on every row. Length and Weight scale with the
            // multiplier: PCS (1) gives Length 10 and Weight 2, CTN (12) gives Length 120 and
            // Weight 24. ItemMfgType and ItemExpiryInMonths are checked later as the item group
            // code and the shelf life.
            object Line(string uom, int multiplier, string barcode, string description) => new
            {
                ItemCode = code, ItemDescription = description, ItemMfgType = group, TaxCode = "TX", ItemExpiryInMonths = 12,
                UOM = uom, BaseUOM = "PCS", Multiplier = multiplier, Length = 10 * multiplier, Width = 1, Height = 1, Weight = 2 * multiplier, Barcode = barcode
            };

            // Both units go in one Details array. The test expects a single item master row from
            // them, not one per line.
            await CallAsync(client, HttpMethod.Post, "/api/v1/aps/ItemMaster/Create", new { Details = new[] { Line("PCS", 1, pcsBarcode, "first"), Line("CTN", 12, ctnBarcode, "first") } });

            // The query selects the item's id rather than a count, and the returned value is used
            // as `item` by the checks below. The join to the item group and `ShelfLife = 12`
            // confirm that ItemMfgType became the item group and ItemExpiryInMonths became the
            // shelf life.
            long item = Count("SELECT m.ItemMasterId FROM a_item_master m JOIN a_item_group g ON g.ItemGroupId = m.ItemGroupId WHERE m.Code = @code AND g.Code = @group AND m.ShelfLife = 12", new { code, group });
            // The PCS unit must be the base unit with multiplier 1 and Length 10 (10 × 1). Its
            // barcode map row must point at both the unit and the item.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_item_uom u JOIN a_sku_barcode_map b ON b.ItemUomId = u.ItemUomId WHERE u.ItemMasterId = @item AND u.Code = 'PCS' AND u.IsBase = 1 AND u.Multiplier = 1 AND u.Length = 10 AND b.Barcode = @pcsBarcode AND b.ItemMasterId = @item", new { item, pcsBarcode }));
            // The CTN unit is stored as non-base with multiplier 12, and its barcode is mapped to
            // the CTN unit row, not to the base unit.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_item_uom u JOIN a_sku_barcode_map b ON b.ItemUomId = u.ItemUomId WHERE u.ItemMasterId = @item AND u.Code = 'CTN' AND u.IsBase = 0 AND u.Multiplier = 12 AND b.Barcode = @ctnBarcode", new { item, ctnBarcode }));

            // Second call with the same code but only the PCS line and a new description. It must
            // update the existing item instead of adding a second one.
            await CallAsync(client, HttpMethod.Post, "/api/v1/aps/ItemMaster/Create", new { Details = new[] { Line("PCS", 1, pcsBarcode, "second") } });
            // Exactly one row has the code and the new description, so the description was
            // overwritten on the existing row.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_item_master WHERE Code = @code AND Description = 'second'", new { code }));
            // There are still two unit rows: the PCS line was not inserted twice, and the CTN unit
            // left out of the second call was not removed.
            Assert.Equal(2L, Count("SELECT COUNT(*) FROM a_item_uom WHERE ItemMasterId = @item", new { item }));
        }

        /// <summary>
        /// A store order becomes an order plus a picking order in the store's warehouse. Sending
        /// the same order id again is answered with another code and adds no second order.
        /// </summary>
        [Fact]
        public async Task Dsr_store_order_becomes_an_order_with_its_picking_order_and_a_repeated_order_id_is_refused()
        {
            // The store code sent in StoreInfo is the code of the warehouse made here, so the
            // order must land in that warehouse.
            string wh = Unique("WH"), sku = Unique("SKU"), orderNo = Unique("DSR");
            long warehouseId = Warehouse(wh);
            long item = Sku(sku).Item;
            HttpClient client = ApiKeyClient();
            // The same anonymous object is posted twice, so the second call repeats the orderId
            // exactly.
            var order = new { orderId = orderNo, orderType = "4", StoreInfo = new { code = wh }, Products = new[] { new { skuCode = sku, quantity = 2 } } };

            JObject created = await CallAsync(client, HttpMethod.Post, "/api/v1/DSR/Order/Create", order);
            // The test expects "0000" in the `code` field of a successful answer.
            Assert.Equal("0000", (string)created["code"]);
            // A single row must join the order, its detail, a picking for that order and a picking
            // detail tied to that same order detail. The order and the picking must both be in the
            // store's warehouse, orderType "4" is stored as DocType, and the quantity 2 appears on
            // both the order line and the picking line.
            Assert.Equal(1L, Count(@"SELECT COUNT(*) FROM a_order o JOIN a_order_detail d ON d.OrderId = o.OrderId
                JOIN a_picking p ON p.OrderId = o.OrderId JOIN a_picking_detail pd ON pd.PickingId = p.PickingId AND pd.OrderDetailId = d.OrderDetailId
                WHERE o.RefNo = @orderNo AND o.DocType = '4' AND o.WarehouseId = @warehouseId AND p.WarehouseId = @warehouseId AND d.ItemMasterId = @item AND d.Qty = 2 AND pd.Qty = 2", new { orderNo, warehouseId, item }));

            JObject repeated = await CallAsync(client, HttpMethod.Post, "/api/v1/DSR/Order/Create", order);
            // A repeated orderId is answered with "0001" instead of "0000".
            Assert.Equal("0001", (string)repeated["code"]);
            // Only one order carries the reference, so the refused repeat wrote nothing.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_order WHERE RefNo = @orderNo", new { orderNo }));
        }

        /// <summary>
        /// An order update that names a serial for every line issues the whole order and sets its
        /// issued date. A status query afterwards answers with the expected number of entries.
        /// </summary>
        [Fact]
        public async Task Dsr_order_update_that_issues_every_line_stamps_the_order_issued_date()
        {
            string wh = Unique("WH"), sku = Unique("SKU"), orderNo = Unique("DSR"), epc = Unique("EPC");
            long warehouseId = Warehouse(wh);
            // The serial number given to Serial is the EPC value, so the update can name the stock
            // by epcCode. The serial sits in a bin of the store's warehouse, and the order must be
            // issued from there.
            Serial(epc, Sku(sku), Bin(Unique("BIN"), warehouseId));
            HttpClient client = ApiKeyClient();
            // The order is created with one line of quantity 1, so one serial covers it
            // completely.
            await CallAsync(client, HttpMethod.Post, "/api/v1/DSR/Order/Create", new { orderId = orderNo, orderType = "4", StoreInfo = new { code = wh }, Products = new[] { new { skuCode = sku, quantity = 1 } } });

            // The update names the serial by epcCode with the same quantity as the order line,
            // which leaves no line unissued.
            JObject updated = await CallAsync(client, HttpMethod.Post, "/api/v1/DSR/Order/Update", new { orderId = orderNo, Products = new[] { new { skuCode = sku, epcCode = epc, quantity = 1 } } });

            Assert.Equal("0000", (string)updated["code"]);
            // Both the flag and the date are checked. The flag alone would not show that the
            // issued date was written.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_order WHERE RefNo = @orderNo AND IsIssued = 1 AND IssuedDate IS NOT NULL", new { orderNo }));

            JObject status = await CallAsync(client, HttpMethod.Get, "/api/v1/DSR/Order/GetOrderStatus?Id=" + orderNo);
            Assert.Equal("0000", (string)status["code"]);
            // The test expects three entries in the `data` array of the first `data` element of
            // the status answer.
            Assert.Equal(3, ((JArray)status["data"][0]["data"]).Count);
        }

        /// <summary>
        /// Mass create makes a two-line order. An update that pairs a line with another SKU's
        /// serial is refused and issues nothing. A correct pairing for both lines marks the order
        /// picked and issued.
        /// </summary>
        [Fact]
        public async Task Dsr_mass_order_lines_take_only_their_own_sku_serials_and_the_update_issues_the_order()
        {
            string wh = Unique("WH"), skuA = Unique("SKU"), skuB = Unique("SKU"), orderNo = Unique("DSR"), epcA = Unique("EPC"), epcB = Unique("EPC");
            long warehouseId = Warehouse(wh);
            long bin = Bin(Unique("BIN"), warehouseId);
            var itemA = Sku(skuA);
            var itemB = Sku(skuB);
            // Both serials lie in the same bin, so only the SKU, not the location, tells them
            // apart. The id of serial B is kept to check later that the refused update did not
            // touch it.
            Serial(epcA, itemA, bin);
            long serialB = Serial(epcB, itemB, bin);
            HttpClient client = ApiKeyClient();
            // Mass create takes delivery time, address and store coordinates beside the products.
            // The test checks only that the answer code is "0000".
            JObject created = await CallAsync(client, HttpMethod.Post, "/api/v1/DSR/Order/MassCreate", new
            {
                orderId = orderNo, deliveryTime = "10:00", deliveryAddress = "1 Main Road", StoreInfo = new { code = wh, address = "1 Main Road", longitude = 2, latitude = 2 },
                Products = new[] { new { skuCode = skuA, quantity = 1 }, new { skuCode = skuB, quantity = 1 } }
            });
            Assert.Equal("0000", (string)created["code"]);

            // Line A is sent with serial B's EPC. The test expects "0002" for this mismatch.
            JObject mixed = await CallAsync(client, HttpMethod.Post, "/api/v1/DSR/Order/Update", new { orderId = orderNo, Products = new[] { new { skuCode = skuA, epcCode = epcB, quantity = 1 } } });
            Assert.Equal("0002", (string)mixed["code"]);
            // Serial B must not be marked issued by the refused call.
            Assert.Equal(0L, Count("SELECT COUNT(*) FROM a_item_serial WHERE ItemSerialId = @serialB AND IsIssued = 1", new { serialB }));

            // Each SKU now gets its own serial, so both lines of the order are covered.
            JObject updated = await CallAsync(client, HttpMethod.Post, "/api/v1/DSR/Order/Update", new
            {
                orderId = orderNo, Products = new[] { new { skuCode = skuA, epcCode = epcA, quantity = 1 }, new { skuCode = skuB, epcCode = epcB, quantity = 1 } }
            });
            Assert.Equal("0000", (string)updated["code"]);
            // The order must end up with both the picked and the issued flag.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_order WHERE RefNo = @orderNo AND IsPicked = 1 AND IsIssued = 1", new { orderNo }));
        }

        /// <summary>
        /// Child split checks that labels times quantity fit in the mother serial. A split that
        /// fits makes one child serial per label and takes their quantity off the mother.
        /// </summary>
        [Fact]
        public async Task Jalnoto_child_split_makes_one_labelled_serial_per_label_and_refuses_more_than_the_mother_holds()
        {
            // Grants the right the merge-split route needs. Without it the login client would be
            // refused before the split logic runs.
            Grant("JALNOTOMergeSplit", "Post");
            string wh = Unique("WH"), mother = Unique("SN");
            long warehouseId = Warehouse(wh);
            long bin = Bin(Unique("BIN"), warehouseId);
            var sku = Sku(Unique("SKU"));
            long template = Insert("a_printing_template", new { CompanyId, Code = Unique("TPL"), EPCPrefix = "1234567", EPCRef = "123456", EPCDigit = 10, IsActive = 1, CreatedBy = 1 });
            Scalar("UPDATE a_item_master SET PrintingTemplateId = @template WHERE ItemMasterId = @item", new { template, item = sku.Item });
            // Mother serial holding 10 units. The two splits below are measured against this
            // quantity.
            long motherId = Insert("a_item_serial", new { Serial = mother, EncodedEPC = mother, ItemMasterId = sku.Item, ItemUomId = sku.Uom, BinId = bin, Qty = 10, IsActive = 1, IsReceived = 1, CreatedBy = 1 });
            HttpClient client = await LoginAsync();

            // Four labels of 3 each ask for 12 units, more than the mother's 10, so the split must
            // fail.
            JObject tooMuch = await CallAsync(client, HttpMethod.Post, "/api/v1/jalnoto/MergeSplit/CreateSplitSerial", new { Warehouse = new { Code = wh }, Serial = mother, IsChildSplit = true, LabelQty = 4, Qty = 3 });
            Assert.False((bool)tooMuch["success"]);

            // Two labels of 3 take 6 of the 10 units, which fits.
            JObject split = await CallAsync(client, HttpMethod.Post, "/api/v1/jalnoto/MergeSplit/CreateSplitSerial", new { Warehouse = new { Code = wh }, Serial = mother, IsChildSplit = true, LabelQty = 2, Qty = 3 });
            Assert.True((bool)split["success"], split.ToString());
            // 10 − 2 × 3 = 4 units stay on the mother, and its SplitCount records the two children
            // made. The quantity of 4 also shows the refused call took nothing.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_item_serial WHERE ItemSerialId = @motherId AND Qty = 4 AND SplitCount = 2", new { motherId }));
            // Each child holds 3 units, stays in the mother's bin and points back to it through
            // OriginSerialId. The children are named after the mother with "-(1)" and "-(2)".
            Assert.Equal(2L, Count("SELECT COUNT(*) FROM a_item_serial WHERE OriginSerialId = @motherId AND Qty = 3 AND BinId = @bin AND Serial IN (@first, @second) AND EncodedEPC LIKE '3014%'",
                new { motherId, bin, first = mother + "-(1)", second = mother + "-(2)" }));
        }

        /// <summary>
        /// Merging adds the quantity of a serial of the same SKU to the target serial. A serial of
        /// another SKU is refused and keeps its own quantity.
        /// </summary>
        [Fact]
        public async Task Jalnoto_merge_adds_a_serial_of_the_same_sku_to_the_target_and_refuses_one_of_another_sku()
        {
            Grant("JALNOTOMergeSplit", "Post");
            string wh = Unique("WH"), target = Unique("SN"), same = Unique("SN"), other = Unique("SN");
            long warehouseId = Warehouse(wh);
            long bin = Bin(Unique("BIN"), warehouseId);
            var sku = Sku(Unique("SKU"));
            var otherSku = Sku(Unique("SKU"));
            // Target holds 5, the same-SKU serial 3 and the other-SKU serial 2. All three are in
            // one bin, so only the SKU differs.
            long targetId = Insert("a_item_serial", new { Serial = target, EncodedEPC = target, ItemMasterId = sku.Item, ItemUomId = sku.Uom, BinId = bin, Qty = 5, IsActive = 1, IsReceived = 1, CreatedBy = 1 });
            Insert("a_item_serial", new { Serial = same, EncodedEPC = same, ItemMasterId = sku.Item, ItemUomId = sku.Uom, BinId = bin, Qty = 3, IsActive = 1, IsReceived = 1, CreatedBy = 1 });
            long otherId = Insert("a_item_serial", new { Serial = other, EncodedEPC = other, ItemMasterId = otherSku.Item, ItemUomId = otherSku.Uom, BinId = bin, Qty = 2, IsActive = 1, IsReceived = 1, CreatedBy = 1 });
            HttpClient client = await LoginAsync();

            // The merge list names only the other-SKU serial, so the whole request must be
            // refused.
            JObject refused = await CallAsync(client, HttpMethod.Put, "/api/v1/jalnoto/MergeSplit/UpdateMergeSerial", new { Warehouse = new { Code = wh }, Serial = target, ItemSerialList = new[] { new { SerialNo = other } } });
            Assert.False((bool)refused["success"]);

            // The same-SKU serial is named this time.
            JObject merged = await CallAsync(client, HttpMethod.Put, "/api/v1/jalnoto/MergeSplit/UpdateMergeSerial", new { Warehouse = new { Code = wh }, Serial = target, ItemSerialList = new[] { new { SerialNo = same } } });
            Assert.True((bool)merged["success"], merged.ToString());
            // 5 + 3 = 8 on the target, which stays active.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_item_serial WHERE ItemSerialId = @targetId AND Qty = 8 AND IsActive = 1", new { targetId }));
            // The other-SKU serial still holds 2 and is still active, so the refused merge left it
            // alone.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_item_serial WHERE ItemSerialId = @otherId AND Qty = 2 AND IsActive = 1", new { otherId }));
        }

        /// <summary>
        /// A shipment order keeps its unit of measure and sums repeated SKU lines into one line. An
        /// order with any unknown SKU is refused and saves nothing.
        /// </summary>
        [Fact]
        public async Task Jalnoto_shipment_order_keeps_the_unit_on_its_line_adds_a_repeated_sku_to_it_and_saves_nothing_for_an_unknown_sku()
        {
            string wh = Unique("WH"), orderNo = Unique("SO"), refused = Unique("SO"), code = Unique("SKU");
            Warehouse(wh);
            var sku = Sku(code);
            HttpClient client = await LoginAsync();

            // Two lines of the same SKU and unit, of quantities 2 and 3.
            JObject created = await CallAsync(client, HttpMethod.Post, "/api/v1/jalnoto/Picking/CreateShipmentOrder", new
            {
                OrderNo = orderNo, Warehouse = new { Code = wh }, OrderDetails = new[] { new { ItemMasterCode = code, ItemUomCode = "PCS", OrderQty = 2 }, new { ItemMasterCode = code, ItemUomCode = "PCS", OrderQty = 3 } }
            });
            Assert.True((bool)created["success"], created.ToString());
            // Only one detail row exists for the order, so the repeated SKU was not written as a
            // second line.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_order o JOIN a_order_detail d ON d.OrderId = o.OrderId WHERE o.RefNo = @orderNo", new { orderNo }));
            // That single line carries the PCS unit of the SKU and 2 + 3 = 5.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_order o JOIN a_order_detail d ON d.OrderId = o.OrderId WHERE o.RefNo = @orderNo AND d.ItemUomId = @uom AND d.Qty = 5", new { orderNo, uom = sku.Uom }));

            // The first line is valid and the second names a code no SKU has.
            JObject unknown = await CallAsync(client, HttpMethod.Post, "/api/v1/jalnoto/Picking/CreateShipmentOrder", new
            {
                OrderNo = refused, Warehouse = new { Code = wh }, OrderDetails = new[] { new { ItemMasterCode = code, ItemUomCode = "PCS", OrderQty = 1 }, new { ItemMasterCode = Unique("SKU"), ItemUomCode = "PCS", OrderQty = 1 } }
            });
            Assert.False((bool)unknown["success"]);
            // Not even the order header exists, so the valid first line was not saved either.
            Assert.Equal(0L, Count("SELECT COUNT(*) FROM a_order WHERE RefNo = @refused", new { refused }));
        }

        /// <summary>
        /// Data admin routes and every module-generate route answer "Not authenticated!" for a user
        /// whose group lacks the right. None of them changes data. The default login passes the
        /// same check.
        /// </summary>
        [Fact]
        public async Task Jalnoto_data_admin_routes_and_generate_modules_refuse_a_group_without_the_data_right_and_change_nothing()
        {
            Grant("Data", "DataApi");
            string user = Unique("user");
            // New user group with no rights granted in this test. The user made next belongs to
            // it.
            long group = Insert("a_user_group", new { CompanyId, Code = Unique("G"), Description = "no data right", IsActive = 1, CreatedBy = 1 });
            // The new user takes the stored password of user 1, so LoginAsync can sign it in the
            // same way as the default user.
            Insert("a_user", new { EntityId = 1, WarehouseId, UserGroupId = group, Username = user, Password = Scalar("SELECT Password FROM a_user WHERE UserId = 1"), IsActive = 1, CreatedBy = 1 });
            var sku = Sku(Unique("SKU"));
            // Bin summary row used as a marker. If any of the admin routes ran its work, this row
            // could change.
            long summary = Insert("a_bin_summary", new { BinId = Bin(Unique("BIN")), ItemMasterId = sku.Item, ItemUomId = sku.Uom, Count = 1, IsActive = 1 });
            HttpClient client = await LoginAsync(user);

            // Every route in the list is called with the same client, and each one must refuse
            // with the exact message. The route name goes into the failure text to show which
            // route let the call through.
            foreach (string route in new[] { "v1/jalnoto/Data/AdjustOrders", "v1/jalnoto/Data/AdjustOrders2", "v1/jalnoto/Data/RecalculateInventory", "v1/jalnoto/Data/RelocateSerials",
                "v1/jalnoto/Data/GenerateModules", "v1/jalnoto/Data/Calculate_All_OutboundQty", "v1/Data/GenerateModules", "v2/Data/GenerateModules", "v2/valrito/Data/GenerateModules", "v2/dorvanix/Data/GenerateModules", "v2/pelvilix/Data/GenerateModules" })
            {
                JObject refused = await CallAsync(client, HttpMethod.Post, "/api/" + route);
                Assert.False((bool)refused["success"], route + ": " + refused);
                Assert.Equal("Not authenticated!", (string)refused["message"]);
            }
            // After all the refusals the marker summary row is still active.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_bin_summary WHERE BinSummaryId = @summary AND IsActive = 1", new { summary }));

            // The default login passes the same route. That shows the refusals came from the
            // group's missing right and not from a broken route.
            JObject generated = await CallAsync(await LoginAsync(), HttpMethod.Post, "/api/v1/jalnoto/Data/GenerateModules");
            Assert.True((bool)generated["success"], generated.ToString());
        }

        /// <summary>
        /// Issuance by document number issues a delivery order whose serial was picked into an
        /// issuance bin. Both the delivery order and the serial are marked issued.
        /// </summary>
        [Fact]
        public async Task Jalnoto_issuance_by_document_issues_the_delivery_order_and_answers_success()
        {
            string wh = Unique("WH"), deliveryNo = Unique("DO");
            long warehouseId = Warehouse(wh);
            var sku = Sku(Unique("SKU"));
            // The serial is placed in a bin flagged as an issuance bin of the warehouse.
            long serialId = Serial(Unique("SN"), sku, Bin(Unique("ISS"), warehouseId, issuance: true));
            // The serial row itself is marked picked, to match the picked picking made next.
            Scalar("UPDATE a_item_serial SET IsPicked = 1 WHERE ItemSerialId = @serialId", new { serialId });
            // PickingFor ties the serial to an order and a picked picking, and returns their ids.
            // DeliveryOrderFor then builds the delivery order on that order and that picking
            // serial.
            var picking = PickingFor(warehouseId, sku, serialId, picked: true);
            DeliveryOrderFor(deliveryNo, picking.Order, sku, serialId, picking.PickingSerial);
            HttpClient client = await LoginAsync();

            JObject issued = await CallAsync(client, HttpMethod.Put, "/api/v1/jalnoto/Issuance/UpdateDeliveryOrderByDoc", new { Warehouse = new { Code = wh }, OrderNo = deliveryNo });

            Assert.True((bool)issued["success"], issued.ToString());
            // The join names the serial by id, so one row means the delivery order with that
            // number and that serial are both issued.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_delivery_order d JOIN a_item_serial s ON s.ItemSerialId = @serialId WHERE d.DeliveryRefNo = @deliveryNo AND d.IsIssued = 1 AND s.IsIssued = 1", new { deliveryNo, serialId }));
        }

        /// <summary>
        /// Issuing only the last serial of a delivery order marks that serial's picking serial
        /// issued. The delivery order stays open and gets no vehicle while its earlier serial is
        /// unissued.
        /// </summary>
        [Fact]
        public async Task Jalnoto_issuance_by_serials_leaves_the_delivery_order_open_while_an_earlier_line_is_unissued()
        {
            string wh = Unique("WH");
            long warehouseId = Warehouse(wh);
            var sku = Sku(Unique("SKU"));
            long bin = Bin(Unique("ISS"), warehouseId, issuance: true);
            // The order, detail, picking and picking detail are inserted by hand with quantity 2,
            // so two serials can hang off one picking detail.
            long order = Insert("a_order", new { CompanyId, WarehouseId = warehouseId, RefNo = Unique("SO"), IsActive = 1, IsReserved = 1, IsPicked = 1, CreatedBy = 1 });
            long orderDetail = Insert("a_order_detail", new { OrderId = order, LineNo = 1, ItemMasterId = sku.Item, ItemUomId = sku.Uom, Qty = 2, ReservedQty = 2, PickedQty = 2, IsActive = 1, CreatedBy = 1 });
            long picking = Insert("a_picking", new { WarehouseId = warehouseId, OrderId = order, RefNo = Unique("PK"), IsActive = 1, IsPicked = 1, CreatedBy = 1 });
            long pickingDetail = Insert("a_picking_detail", new { PickingId = picking, OrderDetailId = orderDetail, Qty = 2, PickedQty = 2, IsActive = 1, CreatedBy = 1 });
            long delivery = Insert("a_delivery_order", new { OrderId = order, DeliveryRefNo = Unique("DO"), IsActive = 1, CreatedBy = 1 });
            // Builds one picked serial with its picking serial, a delivery order detail of
            // quantity 1 and a delivery order serial, all under the shared picking detail and
            // delivery order. Returns the delivery order serial id.
            long DeliverySerial()
            {
                long serialId = Serial(Unique("SN"), sku, bin);
                Scalar("UPDATE a_item_serial SET IsPicked = 1 WHERE ItemSerialId = @serialId", new { serialId });
                long pickingSerial = Insert("a_picking_serial", new { PickingDetailId = pickingDetail, ItemSerialId = serialId, Qty = 1, IsActive = 1, IsPicked = 1, CreatedBy = 1 });
                long detail = Insert("a_delivery_order_detail", new { DeliveryOrderId = delivery, ItemMasterId = sku.Item, ItemUomId = sku.Uom, Qty = 1 });
                return Insert("a_delivery_order_serial", new { DeliveryOrderDetailId = detail, PickingSerialId = pickingSerial, ItemSerialId = serialId });
            }
            // The first serial's id is dropped on purpose: this serial is never sent, so it stays
            // unissued.
            DeliverySerial();
            long last = DeliverySerial();
            HttpClient client = await LoginAsync();

            // Only the second serial is sent. The issuance detail names a vehicle, which must not
            // reach the delivery order while it stays open.
            JObject issued = await CallAsync(client, HttpMethod.Put, "/api/v1/jalnoto/Issuance/UpdateDeliveryOrderBySerials", new
            {
                Warehouse = new { Code = wh }, ItemSerialList = new[] { new { DeliveryOrderSerialId = last } }, IssuanceDetail = new { IsExport = false, VehicleNo = Unique("V") }
            });

            Assert.True((bool)issued["success"], issued.ToString());
            // The picking serial behind the sent delivery order serial is issued.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_delivery_order_serial ds JOIN a_picking_serial ps ON ps.PickingSerialId = ds.PickingSerialId WHERE ds.DeliveryOrderSerialId = @last AND ps.IsIssued = 1", new { last }));
            // The delivery order is still unissued and has no vehicle, because its first serial
            // was never issued.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_delivery_order WHERE DeliveryOrderId = @delivery AND IsIssued = 0 AND VehicleId IS NULL", new { delivery }));
        }

        /// <summary>
        /// An EPC query for location type "D" marks a fixed-asset serial as invalid and a stock
        /// serial as valid.
        /// </summary>
        [Fact]
        public async Task Valrito_epc_query_flags_a_fixed_asset_scanned_for_a_d_location_as_invalid()
        {
            // Grants the serials right the query route needs.
            Grant("Serials", "GetAll");
            long warehouseId = Warehouse(Unique("WH"));
            long bin = Bin(Unique("BIN"), warehouseId);
            var asset = Sku(Unique("FA"));
            var stock = Sku(Unique("SKU"));
            // One statement sets isFA to the result of `ItemMasterId = @fa`, which is 1 for the
            // asset item and 0 for the stock item.
            Scalar("UPDATE a_item_master SET isFA = (ItemMasterId = @fa) WHERE ItemMasterId IN (@fa, @item)", new { fa = asset.Item, item = stock.Item });
            string assetEpc = Unique("E"), stockEpc = Unique("E");
            // Both serials are in the same bin and get their own EPC, which is what the query is
            // given.
            Serial(Unique("SN"), asset, bin, assetEpc);
            Serial(Unique("SN"), stock, bin, stockEpc);
            HttpClient client = await LoginAsync();

            JObject found = await CallAsync(client, HttpMethod.Post, "/api/v2/valrito/Data/GetSerialByEpcList", new
            {
                Warehouse = new { WarehouseId = warehouseId }, EpcList = new[] { assetEpc, stockEpc }, IsReceived = true, LocationType = "D"
            });

            // The test checks the overall success flag first, and then each serial in the answer
            // list.
            Assert.True((bool)found["success"], found.ToString());
            var serials = (JArray)found["serialNos"];
            // Both EPCs come back, so the asset is flagged in the answer and not dropped from it.
            Assert.Equal(2, serials.Count);
            // Each entry is found by its epcNo. Single also fails if an EPC appears twice.
            Assert.True((bool)serials.Single(x => (string)x["epcNo"] == assetEpc)["isInvalid"]);
            Assert.False((bool)serials.Single(x => (string)x["epcNo"] == stockEpc)["isInvalid"]);
        }

        /// <summary>
        /// Marking a serial sold issues it and a sales return takes it back. The same call naming
        /// another warehouse is refused and changes nothing.
        /// </summary>
        [Fact]
        public async Task Ocean_mark_sold_issues_the_serial_and_sales_return_takes_it_back_but_a_serial_of_another_warehouse_is_refused()
        {
            string wh = Unique("WH"), serial = Unique("SN");
            long warehouseId = Warehouse(wh);
            // The serial is received in a bin of the first warehouse.
            long serialId = Serial(serial, Sku(Unique("SKU")), Bin(Unique("BIN"), warehouseId));
            HttpClient client = ApiKeyClient();
            // Builds a listing of one warehouse code with the serial, so the only difference
            // between the calls is the warehouse.
            object Body(string warehouse) => new { Listing = new[] { new { WarehouseCode = warehouse, Serials = new[] { serial } } } };

            string otherWh = Unique("WH");
            Warehouse(otherWh);
            // PostAsync is called directly so the HTTP status code can be checked.
            HttpResponseMessage elsewhere = await client.PostAsync("/api/v1/Ocean/Inbound/MarkSold", Json(Body(otherWh)));
            // A serial that is not in the named warehouse is refused with 400.
            Assert.Equal(System.Net.HttpStatusCode.BadRequest, elsewhere.StatusCode);
            // The serial is still received and not issued after the refused call.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_item_serial WHERE ItemSerialId = @serialId AND IsReceived = 1 AND IsIssued = 0", new { serialId }));

            await CallAsync(client, HttpMethod.Post, "/api/v1/Ocean/Inbound/MarkSold", Body(wh));
            // Mark sold turns the serial from received to issued and also marks it picked.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_item_serial WHERE ItemSerialId = @serialId AND IsReceived = 0 AND IsIssued = 1 AND IsPicked = 1", new { serialId }));

            await CallAsync(client, HttpMethod.Post, "/api/v1/Ocean/Inbound/SalesReturn", Body(wh));
            // The sales return sets all three flags back: received 1, issued 0, picked 0.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_item_serial WHERE ItemSerialId = @serialId AND IsReceived = 1 AND IsIssued = 0 AND IsPicked = 0", new { serialId }));
        }

        /// <summary>
        /// A sales order becomes a reserved order with a picking order, and lines of equal SKU and
        /// price are merged. Later tests cover repricing, lowering a line below what is picked, and
        /// bringing back a dropped line. An unknown doc type is refused.
        /// </summary>
        [Fact]
        public async Task Aps_sales_order_becomes_a_reserved_order_and_picking_order_merging_like_lines_and_refuses_an_unknown_doc_type()
        {
            string wh = Unique("WH"), sku = Unique("SKU"), refNo = Unique("SO"), customer = Unique("C");
            long warehouseId = Warehouse(wh);
            long item = Sku(sku).Item;
            HttpClient client = ApiKeyClient();
            // Builds a one-order array with two lines of the same SKU, unit and price (2 and 3).
            // Only the doc type changes between calls.
            object Order(string docType) => new[] { new
            {
                RefNo = refNo, RouteId = "R1", DocType = docType, DocDate = "2026-12-01", WarehouseCode = wh, CustomerCode = customer, CustomerName = customer,
                Details = new[] { new { ItemCode = sku, UOM = "PCS", Qty = 2, UnitPrice = 5m }, new { ItemCode = sku, UOM = "PCS", Qty = 3, UnitPrice = 5m } }
            } };

            // "RETAIL" is refused with 400 and nothing is checked in the database for it.
            HttpResponseMessage refused = await client.PostAsync("/api/v1/aps/SalesOrder/Create", Json(Order("RETAIL")));
            Assert.Equal(System.Net.HttpStatusCode.BadRequest, refused.StatusCode);

            await CallAsync(client, HttpMethod.Post, "/api/v1/aps/SalesOrder/Create", Order("NORMAL"));
            // The two lines merged into one order line of 5, fully reserved and mirrored by a
            // picking line of 5. RouteId is stored as the order's Remark.
            Assert.Equal(1L, Count(@"SELECT COUNT(*) FROM a_order o JOIN a_order_detail d ON d.OrderId = o.OrderId JOIN a_picking p ON p.OrderId = o.OrderId
                JOIN a_picking_detail pd ON pd.PickingId = p.PickingId AND pd.OrderDetailId = d.OrderDetailId
                WHERE o.RefNo = @refNo AND o.WarehouseId = @warehouseId AND o.IsReserved = 1 AND o.Remark = 'R1' AND d.ItemMasterId = @item AND d.Qty = 5 AND d.ReservedQty = 5 AND pd.Qty = 5", new { refNo, warehouseId, item }));

            // At a new price the line is a new picking line beside the inactive old one; once 3 are picked it cannot go below 3.
            object Repriced(int qty) => new[] { new
            {
                RefNo = refNo, RouteId = "R1", DocType = "NORMAL", DocDate = "2026-12-01", WarehouseCode = wh, CustomerCode = customer, CustomerName = customer,
                Details = new[] { new { ItemCode = sku, UOM = "PCS", Qty = qty, UnitPrice = 6m } }
            } };
            // Same order sent again with one line of 5 at price 6 instead of 5. The price-6 line
            // is then a separate line.
            await CallAsync(client, HttpMethod.Post, "/api/v1/aps/SalesOrder/Create", Repriced(5));
            // Marks 3 of the active price-6 picking line and its order line as picked by direct
            // update, which sets up the lower limit.
            Scalar(@"UPDATE a_picking_detail pd JOIN a_order_detail d ON d.OrderDetailId = pd.OrderDetailId SET pd.PickedQty = 3, d.PickedQty = 3
                WHERE d.ItemMasterId = @item AND d.UnitPrice = 6 AND pd.IsActive = 1", new { item });
            // Asks for 1 on the price-6 line, below the 3 already picked.
            HttpResponseMessage lowered = await client.PostAsync("/api/v1/aps/SalesOrder/Create", Json(Repriced(1)));
            // The request is refused with 400.
            Assert.Equal(System.Net.HttpStatusCode.BadRequest, lowered.StatusCode);
            // One active picking line with quantity 5 remains, so the refused lowering left the
            // picking line at 5.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_picking_detail pd JOIN a_order_detail d ON d.OrderDetailId = pd.OrderDetailId WHERE d.ItemMasterId = @item AND pd.IsActive = 1 AND pd.Qty = 5", new { item }));

            // The price-5 line dropped above comes back: its order line is active again with the quantity.
            await CallAsync(client, HttpMethod.Post, "/api/v1/aps/SalesOrder/Create", new[] { new
            {
                // The price-6 line stays at 5, and a price-5 line of 3 is added next to it.
                RefNo = refNo, RouteId = "R1", DocType = "NORMAL", DocDate = "2026-12-01", WarehouseCode = wh, CustomerCode = customer, CustomerName = customer,
                Details = new[] { new { ItemCode = sku, UOM = "PCS", Qty = 5, UnitPrice = 6m }, new { ItemCode = sku, UOM = "PCS", Qty = 3, UnitPrice = 5m } }
            } });
            // The price-5 order line is active again with quantity 3, and its picking line is
            // active with the same quantity.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_picking_detail pd JOIN a_order_detail d ON d.OrderDetailId = pd.OrderDetailId WHERE d.ItemMasterId = @item AND d.UnitPrice = 5 AND d.IsActive = 1 AND d.Qty = 3 AND pd.IsActive = 1 AND pd.Qty = 3", new { item }));
        }

        /// <summary>
        /// Sending a chassis number for a serial id overwrites the serial number with it, and the
        /// check route finds the serial by that chassis number.
        /// </summary>
        [Fact]
        public async Task Sollavan_chassis_number_becomes_the_serial_number_and_is_found_again_by_it()
        {
            string chassis = Unique("CH");
            long serialId = Serial(Unique("SN"), Sku(Unique("SKU")), Bin(Unique("BIN")));
            HttpClient client = await LoginAsync();

            JObject updated = await CallAsync(client, HttpMethod.Put, "/api/v2/POC/SOLLAVAN/UpdateChassisNo", new { chassis, serialId });
            Assert.True((bool)updated["success"], updated.ToString());
            // The Serial column now holds the chassis value.
            Assert.Equal(chassis, Scalar("SELECT Serial FROM a_item_serial WHERE ItemSerialId = @serialId", new { serialId }));

            JObject found = await CallAsync(client, HttpMethod.Get, "/api/v2/POC/SOLLAVAN/CheckSerial2?serial=" + chassis);
            // The lookup by chassis returns the same serial id that was updated.
            Assert.Equal(serialId, (long)found["serial"]["itemSerialId"]);
        }

        /// <summary>
        /// Registering an item master writes the item with its unit as a base unit of multiplier 1.
        /// Registering the same name again fails and writes nothing.
        /// </summary>
        [Fact]
        public async Task Garvonia_item_master_is_registered_once_with_its_base_unit()
        {
            Grant("API_MASTERS", "POST");
            string code = Unique("GV");
            HttpClient client = await LoginAsync();
            // The same body is posted twice, so the second call repeats the name exactly.
            var item = new { name = code, description = "netsuite item", unit = "EA" };

            JObject created = await CallAsync(client, HttpMethod.Post, "/api/Master/RegisterItemMaster", item);
            Assert.True((bool)created["success"], created.ToString());
            // The unit sent in `unit` becomes the only base unit, with multiplier 1.
            Assert.Equal(1L, Count(@"SELECT COUNT(*) FROM a_item_master m JOIN a_item_uom u ON u.ItemMasterId = m.ItemMasterId
                WHERE m.Code = @code AND m.Description = 'netsuite item' AND u.Code = 'EA' AND u.IsBase = 1 AND u.Multiplier = 1", new { code }));

            JObject again = await CallAsync(client, HttpMethod.Post, "/api/Master/RegisterItemMaster", item);
            // The repeat answers success false.
            Assert.False((bool)again["success"]);
            // Still one item with the code, so the repeat added nothing.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_item_master WHERE Code = @code", new { code }));
        }

        /// <summary>
        /// Posting an order with a pending status creates a receiving, and posting the same order
        /// with "Cancelled" cancels it. Once a serial on the order has been received, the cancel is
        /// refused with a message and the receiving stays as it was.
        /// </summary>
        [Fact]
        public async Task Garvonia_purchase_order_creates_a_receiving_then_cancels_it_but_refuses_once_a_serial_is_received()
        {
            Grant("API_INTEGRATION", "integration");
            string wh = Unique("WH"), vendor = Unique("V"), sku = Unique("SKU"), refNo = Unique("PO"), received = Unique("PO");
            long warehouseId = Warehouse(wh);
            var item = Sku(sku);
            Insert("a_vendor", new { CompanyId, Code = vendor, Description = vendor, IsActive = 1, CreatedBy = 1 });
            // Code of entity 1, sent as the subsidiary of the order.
            string entity = (string)Scalar("SELECT Code FROM a_entity WHERE EntityId = 1");
            HttpClient client = await LoginAsync();
            // Builds the order body. Only the id and status change between calls, with one item
            // line of 4 units.
            object Order(string poid, string status) => new { ns_poid = poid, status, location = wh, subsidiary = entity, vendor, memo = "ns po", items = new[] { new { name = sku, qty = 4 } } };

            JObject created = await CallAsync(client, HttpMethod.Post, "/api/Receiving/RegisterReceiving?doctype=PO", Order(refNo, "Pending Receipt"));
            Assert.True((bool)created["success"], created.ToString());
            long receivingId = Count(@"SELECT r.ReceivingId FROM a_receiving r JOIN a_receiving_detail d ON d.ReceivingId = r.ReceivingId
                WHERE r.ReceivingRefNo = @refNo AND r.WarehouseId = @warehouseId AND r.IsActive = 1 AND r.IsCancelled = 0 AND r.Remark = 'ns po' AND d.ItemMasterId = @item AND d.ItemUomId = @uom AND d.Qty = 4 AND d.LineNo = 1 AND d.IsActive = 1",
                new { refNo, warehouseId, item = item.Item, uom = item.Uom });

            // Same id sent again with status "Cancelled", which must cancel the receiving created
            // above.
            JObject cancelled = await CallAsync(client, HttpMethod.Post, "/api/Receiving/RegisterReceiving?doctype=PO", Order(refNo, "Cancelled"));
            Assert.True((bool)cancelled["success"], cancelled.ToString());
            // The receiving is flagged cancelled and records who cancelled it.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_receiving WHERE ReceivingId = @receivingId AND IsCancelled = 1 AND CancelledBy IS NOT NULL", new { receivingId }));
            // No active receiving lines are left on the cancelled receiving.
            Assert.Equal(0L, Count("SELECT COUNT(*) FROM a_receiving_detail WHERE ReceivingId = @receivingId AND IsActive = 1", new { receivingId }));

            // A second order sent with a null status still creates a receiving.
            await CallAsync(client, HttpMethod.Post, "/api/Receiving/RegisterReceiving?doctype=PO", Order(received, null));
            // The query selects the receiving detail id of the new order, so a received serial can
            // be linked to it.
            long detailId = Count("SELECT d.ReceivingDetailId FROM a_receiving_detail d JOIN a_receiving r ON r.ReceivingId = d.ReceivingId WHERE r.ReceivingRefNo = @received", new { received });
            long serialId = Serial(Unique("SN"), item, Bin(Unique("BIN"), warehouseId));
            // Receiving serial flagged received on that line. This is the condition that blocks
            // the cancel.
            Insert("a_receiving_serial", new { ReceivingDetailId = detailId, ItemSerialId = serialId, Qty = 1, IsActive = 1, IsReceived = 1, CreatedBy = 1 });

            JObject refused = await CallAsync(client, HttpMethod.Post, "/api/Receiving/RegisterReceiving?doctype=PO", Order(received, "Cancelled"));
            Assert.False((bool)refused["success"], refused.ToString());
            // The exact refusal message is part of the contract checked here.
            Assert.Equal("Error! Item has been received!", (string)refused["message"]);
            // The receiving is still not cancelled and its line is still active.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_receiving_detail d JOIN a_receiving r ON r.ReceivingId = d.ReceivingId WHERE r.ReceivingRefNo = @received AND r.IsCancelled = 0 AND d.IsActive = 1", new { received }));
        }

        /// <summary>
        /// Receiving orders merge lines of the same SKU into one line. An unknown vendor or an
        /// unknown SKU makes the order fail and writes no receiving.
        /// </summary>
        [Fact]
        public async Task Welvelia_receiving_order_merges_lines_of_one_sku_and_refuses_an_unknown_vendor()
        {
            Grant("Receiving", "Create");
            string wh = Unique("WH"), vendor = Unique("V"), sku = Unique("SKU"), refNo = Unique("PO");
            long warehouseId = Warehouse(wh);
            long item = Sku(sku).Item;
            Insert("a_vendor", new { CompanyId, Code = vendor, Description = vendor, IsActive = 1, CreatedBy = 1 });
            string entity = (string)Scalar("SELECT Code FROM a_entity WHERE EntityId = 1");
            HttpClient client = await LoginAsync();
            // Builds one order with two lines of 2 and 3. By default both lines are the same SKU;
            // the optional second code replaces the SKU of the second line only.
            object Orders(string vendorCode, string second = null) => new { Orders = new[] { new
            {
                RefNo = refNo, DocType = "PO", EntityCode = entity, WarehouseCode = wh, VendorCode = vendorCode,
                Details = new[] { new { ItemMasterCode = sku, ItemUomCode = "PCS", Quantity = 2 }, new { ItemMasterCode = second ?? sku, ItemUomCode = "PCS", Quantity = 3 } }
            } } };

            // A fresh unique vendor code that matches no vendor row.
            JObject refused = await CallAsync(client, HttpMethod.Post, "/api/Receiving/CreateOrders", Orders(Unique("V")));
            // Failure is reported per order in `responseDetail`, not in a top-level flag.
            Assert.False((bool)refused["responseDetail"][0]["success"]);
            // The vendor is valid here, but the second line names an unknown SKU.
            JObject unknownSku = await CallAsync(client, HttpMethod.Post, "/api/Receiving/CreateOrders", Orders(vendor, Unique("SKU")));
            Assert.False((bool)unknownSku["responseDetail"][0]["success"]);
            // Neither refused call left a receiving, even though the first line of the SKU call
            // was valid.
            Assert.Equal(0L, Count("SELECT COUNT(*) FROM a_receiving WHERE ReceivingRefNo = @refNo", new { refNo }));

            JObject created = await CallAsync(client, HttpMethod.Post, "/api/Receiving/CreateOrders", Orders(vendor));
            Assert.True((bool)created["responseDetail"][0]["success"], created.ToString());
            // One line of 2 + 3 = 5, on a PO receiving in the right warehouse for the right
            // vendor.
            Assert.Equal(1L, Count(@"SELECT COUNT(*) FROM a_receiving r JOIN a_receiving_detail d ON d.ReceivingId = r.ReceivingId JOIN a_vendor v ON v.VendorId = r.VendorId
                WHERE r.ReceivingRefNo = @refNo AND r.WarehouseId = @warehouseId AND r.DocType = 'PO' AND v.Code = @vendor AND d.ItemMasterId = @item AND d.Qty = 5", new { refNo, warehouseId, vendor, item }));
        }

        /// <summary>
        /// Charging out a whole serial issues it and sets its quantity to 0. The route makes a new
        /// issued order, picking and delivery order around the serial.
        /// </summary>
        [Fact]
        public async Task Bridenix_charge_out_issues_the_serial_on_a_new_issued_order_picking_and_delivery_order()
        {
            Grant("PickingController", "Put");
            string wh = Unique("WH"), serial = Unique("SN");
            long warehouseId = Warehouse(wh);
            // The serial sits in a bin of the warehouse named in the request.
            long serialId = Serial(serial, Sku(Unique("SKU")), Bin(Unique("BIN"), warehouseId));
            HttpClient client = await LoginAsync();

            JObject charged = await CallAsync(client, HttpMethod.Post, "/api/v1/bridenix/ChargeOut/CreateChargeOut", new
            {
                Warehouse = new { Code = wh }, Remark = "charge", ItemSerialList = new[] { new { SerialNo = serial, Qty = 1 } }
            });

            Assert.True((bool)charged["success"], charged.ToString());
            // The serial's quantity drops to 0 and it is flagged issued.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_item_serial WHERE ItemSerialId = @serialId AND IsIssued = 1 AND Qty = 0", new { serialId }));
            // One row must link the serial's picking serial through its picking to an order in the
            // warehouse, and through a delivery order serial to a delivery order of that same
            // order. The order's DocType is "Auto", its Remark is the request's remark, and the
            // order, picking and delivery order are all issued.
            Assert.Equal(1L, Count(@"SELECT COUNT(*) FROM a_picking_serial ps JOIN a_picking_detail pd ON pd.PickingDetailId = ps.PickingDetailId
                JOIN a_picking p ON p.PickingId = pd.PickingId JOIN a_order o ON o.OrderId = p.OrderId
                JOIN a_delivery_order_serial ds ON ds.PickingSerialId = ps.PickingSerialId JOIN a_delivery_order_detail dd ON dd.DeliveryOrderDetailId = ds.DeliveryOrderDetailId
                JOIN a_delivery_order d ON d.DeliveryOrderId = dd.DeliveryOrderId AND d.OrderId = o.OrderId
                WHERE ps.ItemSerialId = @serialId AND o.WarehouseId = @warehouseId AND o.DocType = 'Auto' AND o.IsIssued = 1 AND o.Remark = 'charge' AND p.IsIssued = 1 AND d.IsIssued = 1", new { serialId, warehouseId }));
        }

        /// <summary>
        /// Charging out part of a serial that has no EPC takes that quantity off the scanned serial
        /// only. The serial stays unissued with the remainder, and the new order lines carry the
        /// charged quantity.
        /// </summary>
        [Fact]
        public async Task Bridenix_charge_out_of_part_of_a_serial_without_epc_issues_that_quantity_of_the_scanned_serial()
        {
            Grant("PickingController", "Put");
            string wh = Unique("WH"), serial = Unique("SN");
            long warehouseId = Warehouse(wh), bin = Bin(Unique("BIN"), warehouseId);
            var sku = Sku(Unique("SKU"));
            // Another serial of the same SKU in the same bin, also of 5 and without EPC. The route
            // must not take the quantity from it.
            long other = Insert("a_item_serial", new { Serial = Unique("SN"), ItemMasterId = sku.Item, ItemUomId = sku.Uom, BinId = bin, Qty = 5, IsActive = 1, IsReceived = 1, CreatedBy = 1, EntityId = 1 });
            // The scanned serial, also without EncodedEPC, so it can only be found by its serial
            // number.
            long serialId = Insert("a_item_serial", new { Serial = serial, ItemMasterId = sku.Item, ItemUomId = sku.Uom, BinId = bin, Qty = 5, IsActive = 1, IsReceived = 1, CreatedBy = 1, EntityId = 1 });
            HttpClient client = await LoginAsync();

            // Asks for 2 of the 5 units.
            JObject charged = await CallAsync(client, HttpMethod.Post, "/api/v1/bridenix/ChargeOut/CreateChargeOut", new
            {
                Warehouse = new { Code = wh }, Remark = "part", ItemSerialList = new[] { new { SerialNo = serial, Qty = 2 } }
            });

            Assert.True((bool)charged["success"], charged.ToString());
            // The other serial still holds its 5.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_item_serial WHERE ItemSerialId = @other AND Qty = 5", new { other }));
            // 5 − 2 = 3 stay on the scanned serial, which is not issued because units remain.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_item_serial WHERE ItemSerialId = @serialId AND Qty = 3 AND IsIssued = 0", new { serialId }));
            // The picking serial, picking detail, order detail and delivery order detail all carry
            // 2, and the picking and order lines show 2 issued.
            Assert.Equal(1L, Count(@"SELECT COUNT(*) FROM a_picking_serial ps JOIN a_picking_detail pd ON pd.PickingDetailId = ps.PickingDetailId JOIN a_order_detail od ON od.OrderDetailId = pd.OrderDetailId
                JOIN a_delivery_order_serial ds ON ds.PickingSerialId = ps.PickingSerialId JOIN a_delivery_order_detail dd ON dd.DeliveryOrderDetailId = ds.DeliveryOrderDetailId
                WHERE ps.ItemSerialId = @serialId AND ps.Qty = 2 AND pd.Qty = 2 AND pd.IssuedQty = 2 AND od.Qty = 2 AND od.IssuedQty = 2 AND dd.Qty = 2", new { serialId }));
        }

        /// <summary>
        /// A CSR adjustment by serial takes the quantity off the serial at once. The bin summary
        /// shows the new count a little later.
        /// </summary>
        [Fact]
        public async Task Bridenix_csr_takes_the_quantity_off_the_serial_and_its_bin_summary()
        {
            // Grants the receiving right this route needs.
            Grant("ReceivingBRIDENIX", "Create");
            string wh = Unique("WH"), serial = Unique("SN");
            long bin = Bin(Unique("BIN"), Warehouse(wh));
            var sku = Sku(Unique("SKU"));
            // Serial of 5 with its EPC equal to its serial number, in a bin of the named
            // warehouse.
            long serialId = Insert("a_item_serial", new { Serial = serial, EncodedEPC = serial, ItemMasterId = sku.Item, ItemUomId = sku.Uom, BinId = bin, Qty = 5, IsActive = 1, IsReceived = 1, CreatedBy = 1, EntityId = 1 });
            HttpClient client = await LoginAsync();

            // Takes 2 off with reason "CSR".
            JObject updated = await CallAsync(client, HttpMethod.Put, "/api/v1/bridenix/CsrPcr/UpdateCsrPcrIaBySerial", new { Warehouse = new { Code = wh }, Serial = serial, Qty = 2, Reason = "CSR", Remark = "csr" });

            Assert.True((bool)updated["success"], updated.ToString());
            // 5 − 2 = 3 on the serial straight after the answer.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_item_serial WHERE ItemSerialId = @serialId AND Qty = 3", new { serialId }));
            // The bin summary is worked out again after the answer.
            Assert.True(await EventuallyAsync(() => Count("SELECT COUNT(*) FROM a_bin_summary WHERE BinId = @bin AND ItemMasterId = @item AND Count = 3", new { bin, item = sku.Item }) == 1));
        }

        /// <summary>
        /// Three receiving serial-list routes each answer exactly the printed serials that are
        /// still to be received on the listed order.
        /// </summary>
        [Fact]
        public async Task Jalnoto_garvonia_and_bridenix_receiving_serial_lists_give_the_printed_serials_still_to_receive()
        {
            // The routes check differently named rights, so all three are granted.
            Grant("Receiving", "View");
            Grant("Receiving", "READ");
            Grant("Receiving", "GET");
            string wh = Unique("WH"), orderNo = Unique("PO");
            // Receiving staging bin, where the printed serials sit until they are received.
            long warehouseId = Warehouse(wh), staging = Bin(Unique("RCV"), warehouseId, receiving: true);
            var sku = Sku(Unique("SKU"));
            // Receiving with doc type "Generate" and one line of 2.
            long receivingId = Insert("a_receiving", new { CompanyId, WarehouseId = warehouseId, ReceivingRefNo = orderNo, DocType = "Generate", IsActive = 1, CreatedBy = 1 });
            long detailId = Insert("a_receiving_detail", new { ReceivingId = receivingId, LineNo = 1, ItemMasterId = sku.Item, ItemUomId = sku.Uom, Qty = 2, IsActive = 1, CreatedBy = 1 });
            var serials = new[] { Unique("SN"), Unique("SN") };
            // Each serial is inserted printed but not received, in the staging bin. Its receiving
            // serial row links it to the line and to the receiving.
            foreach (string serial in serials)
                Insert("a_receiving_serial", new { ReceivingDetailId = detailId, ReceivingId = receivingId, Qty = 1, IsActive = 1, IsPrinted = 1, CreatedBy = 1,
                    ItemSerialId = Insert("a_item_serial", new { Serial = serial, EncodedEPC = serial, ItemMasterId = sku.Item, ItemUomId = sku.Uom, BinId = staging, Qty = 1, IsActive = 1, CreatedBy = 1 }) });
            HttpClient client = await LoginAsync();

            // The same request goes to each route, and the route name goes into the failure text.
            foreach (string route in new[] { "jalnoto/Receiving/GetMultiReceivingOrderSerials_Old", "garvonia/Receiving/GetMultiReceivingOrderSerials", "bridenix/Receiving/GetMultiReceivingOrderSerials" })
            {
                JObject listed = await CallAsync(client, HttpMethod.Put, "/api/v1/" + route, new { OrderList = new[] { orderNo }, IsReceiving = true });
                Assert.True((bool)listed["success"], route + ": " + listed);
                // Both lists are sorted before they are compared, because the test does not fix
                // the order in which serials are answered.
                Assert.Equal(serials.OrderBy(x => x), listed["serialNos"].Select(x => (string)x["serialNo"]).OrderBy(x => x));
            }
        }

        [Fact]
        public async Task Garvonia_jalnoto_and_bridenix_receiving_docs_write_new_lines_with_their_unit_numbered_in_turn_and_a_repeated_sku_on_its_line()
        {
            Grant("Batch", "ADD");
            Grant("Receiving", "Add");
            string wh = Unique("WH"), created = Unique("PO");
            long warehouseId = Warehouse(wh);
            string[] codes = { Unique("SKU"), Unique("SKU") };
            // Both SKUs are made up front. Their item and unit ids are what the concatenated check
            // expects.
            var skus = codes.Select(code => Sku(code)).ToArray();
            var details = new[] { codes[0], codes[1], codes[0] }.Select(code => new { ItemMasterCode = code, ItemUomCode = "PCS", OrderQty = 2 });
            // Makes an empty receiving header with the given doc type, so the update routes have
            // an existing order to add lines to.
            string Existing(string docType)
            {
                string orderNo = Unique("PO");
                Insert("a_receiving", new { CompanyId, WarehouseId = warehouseId, ReceivingRefNo = orderNo, DocType = docType, IsActive = 1, CreatedBy = 1 });
                return orderNo;
            }
            HttpClient client = await LoginAsync();

            // Each tuple holds route, order number, doc type and update type. Create routes get
            // fresh numbers and update routes get an existing header of the same doc type. One
            // update route takes an ASN doc with update type "Edit". The first create uses
            // `created`, which is otherwise unused.
            foreach (var (route, orderNo, docType, updateType) in new[] { ("v1/garvonia/Receiving/CreateReceivingOrderDoc", created, "PO", "Update"), ("v1/garvonia/Receiving/UpdateReceivingOrderDoc", Existing("PO"), "PO", "Update"), ("v1/bridenix/Receiving/UpdateReceivingOrderDoc", Existing("ASN"), "ASN", "Edit"),
                ("v1/jalnoto/Receiving/CreateReceivingOrderDoc", Unique("PO"), "PO", "Update"), ("v1/bridenix/Receiving/CreateReceivingOrderDoc", Unique("PO"), "NORMAL", "Update"), ("v1/jalnoto/Receiving/UpdateReceivingOrderDoc", Existing("PO"), "PO", "Update"),
                ("v2/pelvilix/Receiving/CreateReceivingOrderDoc", Unique("PO"), "Generate", "Update"), ("v2/valrito/Receiving/CreateReceivingOrderDoc", Unique("PO"), "Generate", "Update"), ("v2/rennotra/Receiving/CreateReceivingOrderDoc", Unique("PO"), "Generate", "Update"),
                ("v2/pelvilix/Receiving/UpdateReceivingOrderDoc", Existing("Generate"), "Generate", "Update"), ("v2/valrito/Receiving/UpdateReceivingOrderDoc", Existing("Generate"), "Generate", "Update"), ("v2/rennotra/Receiving/UpdateReceivingOrderDoc", Existing("Generate"), "Generate", "Update") })
            {
                // The same details are posted to every route.
                JObject written = await CallAsync(client, HttpMethod.Post, "/api/" + route, new { OrderNo = orderNo, DocType = docType, UpdateType = updateType, Warehouse = new { Code = wh }, OrderDetails = details });
                Assert.True((bool)written["success"], route + ": " + written);
                // GROUP_CONCAT lists the lines in LineNo order as "line item unit qty", joined by
                // commas. FLOOR drops the decimal part of the stored quantity, so 4 reads as "4".
                // Example: "1 10 20 4,2 11 21 2" for items 10 and 11 with units 20 and 21.
                Assert.Equal($"1 {skus[0].Item} {skus[0].Uom} 4,2 {skus[1].Item} {skus[1].Uom} 2", Scalar(@"SELECT GROUP_CONCAT(CONCAT_WS(' ', d.LineNo, d.ItemMasterId, d.ItemUomId, FLOOR(d.Qty)) ORDER BY d.LineNo)
                    FROM a_receiving r JOIN a_receiving_detail d ON d.ReceivingId = r.ReceivingId WHERE r.ReceivingRefNo = @orderNo", new { orderNo }));
            }
        }

        /// <summary>
        /// Closing a receiving order keeps the serial that was received. The serial that was
        /// printed but not received is deactivated, together with its receiving serial row.
        /// </summary>
        [Fact]
        public async Task Jalnoto_closing_a_receiving_order_keeps_the_received_serials_and_deactivates_the_ones_not_received()
        {
            Grant("Receiving", "Update");
            string wh = Unique("WH"), orderNo = Unique("PO");
            long warehouseId = Warehouse(wh), staging = Bin(Unique("RCV"), warehouseId, receiving: true);
            var sku = Sku(Unique("SKU"));
            long receivingId = Insert("a_receiving", new { CompanyId, WarehouseId = warehouseId, ReceivingRefNo = orderNo, DocType = "PO", IsActive = 1, CreatedBy = 1 });
            // Line of 2 with 2 generated and 1 received.
            long detailId = Insert("a_receiving_detail", new { ReceivingId = receivingId, LineNo = 1, ItemMasterId = sku.Item, ItemUomId = sku.Uom, Qty = 2, GeneratedQty = 2, ReceivedQty = 1, IsActive = 1, CreatedBy = 1 });
            // The serial from the Serial helper is the received one. The inserted serial has no
            // received flag and stands for the open one.
            long received = Serial(Unique("SN"), sku, staging), open = Insert("a_item_serial", new { Serial = Unique("SN"), ItemMasterId = sku.Item, ItemUomId = sku.Uom, BinId = staging, Qty = 1, IsActive = 1, CreatedBy = 1 });
            // Only the first receiving serial row is flagged received.
            Insert("a_receiving_serial", new { ReceivingDetailId = detailId, ReceivingId = receivingId, ItemSerialId = received, Qty = 1, IsActive = 1, IsPrinted = 1, IsReceived = 1, CreatedBy = 1 });
            Insert("a_receiving_serial", new { ReceivingDetailId = detailId, ReceivingId = receivingId, ItemSerialId = open, Qty = 1, IsActive = 1, IsPrinted = 1, CreatedBy = 1 });
            HttpClient client = await LoginAsync();

            // The "Close" update type sends no details.
            JObject closed = await CallAsync(client, HttpMethod.Post, "/api/v1/jalnoto/Receiving/UpdateReceivingOrderDoc", new { OrderNo = orderNo, DocType = "PO", UpdateType = "Close", Warehouse = new { Code = wh } });

            Assert.True((bool)closed["success"], closed.ToString());
            // Rows are ordered by IsReceived descending, so the received serial comes first. Each
            // row gives "item serial active, receiving serial active". The expected "1 1,0 0"
            // means the received pair stays active and the open pair is deactivated.
            Assert.Equal("1 1,0 0", Scalar(@"SELECT GROUP_CONCAT(CONCAT_WS(' ', s.IsActive, r.IsActive) ORDER BY s.IsReceived DESC) FROM a_receiving_serial r
                JOIN a_item_serial s ON s.ItemSerialId = r.ItemSerialId WHERE r.ReceivingDetailId = @detailId", new { detailId }));
        }

        /// <summary>
        /// Receiving a transfer delivery order puts the serial in the receiving staging bin.
        /// Sending the same receiving again after putaway leaves the serial where it was put and
        /// writes no second transaction.
        /// </summary>
        [Fact]
        public async Task Jalnoto_delivery_order_receiving_sent_again_leaves_the_received_serial_where_it_was_put_away()
        {
            Grant("Receiving", "Update");
            string to = Unique("WH"), deliveryNo = Unique("DO");
            long fromId = Warehouse(Unique("WH")), toId = Warehouse(to);
            long staging = Bin(Unique("RCV"), toId, receiving: true), shelf = Bin(Unique("SHF"), toId);
            var sku = Sku(Unique("SKU"));
            // The serial is issued and in transit from an issuance bin of the source warehouse, as
            // a transfer leaves it.
            long serialId = Insert("a_item_serial", new { Serial = Unique("SN"), ItemMasterId = sku.Item, ItemUomId = sku.Uom, BinId = Bin(Unique("ISS"), fromId, issuance: true), Qty = 1, IsActive = 1, IsIssued = 1, IsTransferTransit = 1, CreatedBy = 1, EntityId = 1 });
            var picking = PickingFor(fromId, sku, serialId, picked: true);
            var delivery = DeliveryOrderFor(deliveryNo, picking.Order, sku, serialId, picking.PickingSerial);
            // One body is used for both calls. It names the destination warehouse and the delivery
            // order serial.
            var body = new { Warehouse = new { Code = to, WarehouseId = toId }, ItemSerialList = new[] { new { DeliveryOrderSerialId = delivery.DeliveryOrderSerial, ItemMasterId = sku.Item, Qty = 1, OrderNo = deliveryNo } } };
            HttpClient client = await LoginAsync();

            JObject received = await CallAsync(client, HttpMethod.Put, "/api/v1/jalnoto/Receiving/UpdateDeliveryOrderReceiving", body);
            Assert.True((bool)received["success"], received.ToString());
            // The first receiving marks the serial received and puts it in the destination's
            // staging bin.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_item_serial WHERE ItemSerialId = @serialId AND IsReceived = 1 AND BinId = @staging", new { serialId, staging }));
            // Moves the serial to the shelf directly, to stand for a putaway done after receiving.
            Scalar("UPDATE a_item_serial SET BinId = @shelf WHERE ItemSerialId = @serialId", new { shelf, serialId });

            // Same body again.
            await CallAsync(client, HttpMethod.Put, "/api/v1/jalnoto/Receiving/UpdateDeliveryOrderReceiving", body);

            // The serial is still on the shelf, so the repeat did not move it back to staging.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_item_serial WHERE ItemSerialId = @serialId AND BinId = @shelf", new { serialId, shelf }));
            // Exactly one transaction detail for the serial, so the repeat recorded no second
            // receiving.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_item_tran_detail WHERE ItemSerialId = @serialId", new { serialId }));
        }

        /// <summary>
        /// Receiving a serial against a discrepancy order puts it in the destination's receiving
        /// staging bin. It is counted in the staging bin's zone summary and in the warehouse
        /// summary.
        /// </summary>
        [Fact]
        public async Task Jalnoto_discrepancy_receiving_counts_the_serial_in_the_receiving_bins_zone()
        {
            Grant("JALNOTO_Receiving", "Update");
            string to = Unique("WH"), serial = Unique("SN"), discrepancyNo = Unique("DIS");
            long fromId = Warehouse(Unique("WH")), toId = Warehouse(to);
            long staging = Bin(Unique("RCV"), toId, receiving: true);
            var sku = Sku(Unique("SKU"));
            // The serial is issued and in transit from the source warehouse, with its EPC equal to
            // its serial number.
            long serialId = Insert("a_item_serial", new { Serial = serial, EncodedEPC = serial, ItemMasterId = sku.Item, ItemUomId = sku.Uom, BinId = Bin(Unique("ISS"), fromId, issuance: true), Qty = 1, IsActive = 1, IsIssued = 1, IsTransferTransit = 1, CreatedBy = 1, EntityId = 1 });
            var picking = PickingFor(fromId, sku, serialId, picked: true);
            var delivery = DeliveryOrderFor(Unique("DO"), picking.Order, sku, serialId, picking.PickingSerial);
            // Discrepancy on the delivery order, owned by the destination warehouse, with a detail
            // and a serial of 1 that point at the delivery order's detail and serial.
            long discrepancyId = Insert("a_discrepancy", new { CompanyId, WarehouseId = toId, DeliveryOrderId = delivery.DeliveryOrder, DiscrepancyRefNo = discrepancyNo, IsActive = 1, CreatedBy = 1 });
            // Reads the delivery order detail id behind the delivery order serial, so the
            // discrepancy detail points at the right line.
            long detailId = Insert("a_discrepancy_detail", new { DiscrepancyId = discrepancyId, DeliveryOrderDetailId = Scalar("SELECT DeliveryOrderDetailId FROM a_delivery_order_serial WHERE DeliveryOrderSerialId = @id", new { id = delivery.DeliveryOrderSerial }), DiscrepancyQty = 1, IsActive = 1, CreatedBy = 1 });
            Insert("a_discrepancy_serial", new { DiscrepancyDetailId = detailId, DeliveryOrderSerialId = delivery.DeliveryOrderSerial, Qty = 1, IsActive = 1, CreatedBy = 1 });
            HttpClient client = await LoginAsync();

            // The discrepancy is found by its number, and the serial by its serial number.
            JObject received = await CallAsync(client, HttpMethod.Put, "/api/v1/jalnoto/Receiving/UpdateDiscrepancyOrderReceiving", new { Warehouse = new { Code = to }, ItemSerialList = new[] { new { SerialNo = serial, OrderNo = discrepancyNo } } });

            Assert.True((bool)received["success"], received.ToString());
            // Received and placed in the staging bin.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_item_serial WHERE ItemSerialId = @serialId AND IsReceived = 1 AND BinId = @staging", new { serialId, staging }));
            // The zone summary is reached through the staging bin's zone. A count of 1 means the
            // serial was counted in that zone.
            Assert.Equal(1L, Count(@"SELECT COUNT(*) FROM a_zone_summary z JOIN a_bin b ON b.ZoneId = z.ZoneId WHERE b.BinId = @staging AND z.ItemMasterId = @item AND z.Count = 1", new { staging, item = sku.Item }));
            // The destination's warehouse summary counts the serial once.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_warehouse_summary WHERE WarehouseId = @toId AND ItemMasterId = @item AND Count = 1", new { toId, item = sku.Item }));
        }

        /// <summary>
        /// Putaway of a received discrepancy serial moves it to the named bin and counts it in that
        /// bin's zone summary.
        /// </summary>
        [Fact]
        public async Task Jalnoto_discrepancy_putaway_counts_the_serial_in_the_putaway_bins_zone()
        {
            Grant("Discrepancy", "Write");
            string to = Unique("WH"), serial = Unique("SN"), discrepancyNo = Unique("DIS"), shelfCode = Unique("SHF");
            long fromId = Warehouse(Unique("WH")), toId = Warehouse(to);
            long staging = Bin(Unique("RCV"), toId, receiving: true), shelf = Bin(shelfCode, toId);
            var sku = Sku(Unique("SKU"));
            // The serial already sits in the destination's staging bin, as after discrepancy
            // receiving.
            long serialId = Serial(serial, sku, staging);
            var picking = PickingFor(fromId, sku, serialId, picked: true);
            var delivery = DeliveryOrderFor(Unique("DO"), picking.Order, sku, serialId, picking.PickingSerial);
            // The discrepancy, its detail and its serial are all inserted as already received, so
            // only putaway is left to do.
            long discrepancyId = Insert("a_discrepancy", new { CompanyId, WarehouseId = toId, DeliveryOrderId = delivery.DeliveryOrder, DiscrepancyRefNo = discrepancyNo, IsActive = 1, IsReceived = 1, CreatedBy = 1 });
            long detailId = Insert("a_discrepancy_detail", new { DiscrepancyId = discrepancyId, DeliveryOrderDetailId = Scalar("SELECT DeliveryOrderDetailId FROM a_delivery_order_serial WHERE DeliveryOrderSerialId = @id", new { id = delivery.DeliveryOrderSerial }), DiscrepancyQty = 1, ReceivedQty = 1, IsActive = 1, CreatedBy = 1 });
            Insert("a_discrepancy_serial", new { DiscrepancyDetailId = detailId, DeliveryOrderSerialId = delivery.DeliveryOrderSerial, Qty = 1, IsActive = 1, IsReceived = 1, CreatedBy = 1 });
            HttpClient client = await LoginAsync();

            // The target bin is given by its code, not its id.
            JObject putaway = await CallAsync(client, HttpMethod.Put, "/api/v1/jalnoto/Receiving/UpdateDiscrepancyOrderSerialBin", new { Warehouse = new { Code = to }, BinCode = shelfCode, ItemSerialList = new[] { new { SerialNo = serial, OrderNo = discrepancyNo } } });

            Assert.True((bool)putaway["success"], putaway.ToString());
            // The serial now lies in the shelf bin.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_item_serial WHERE ItemSerialId = @serialId AND BinId = @shelf", new { serialId, shelf }));
            // The shelf bin's zone summary counts the serial once.
            Assert.Equal(1L, Count(@"SELECT COUNT(*) FROM a_zone_summary z JOIN a_bin b ON b.ZoneId = z.ZoneId WHERE b.BinId = @shelf AND z.ItemMasterId = @item AND z.Count = 1", new { shelf, item = sku.Item }));
        }

        /// <summary>
        /// Putaway of a pallet that holds another pallet counts every receiving serial under it,
        /// grandchildren included, as put away on the receiving line.
        /// </summary>
        [Fact]
        public async Task Jalnoto_transfer_putaway_of_a_pallet_holding_a_pallet_counts_every_child_on_its_receiving_line()
        {
            Grant("GoodsReceived", "Update");
            string to = Unique("WH"), deliveryNo = Unique("DO"), shelfCode = Unique("SHF"), pallet = Unique("SN");
            long toId = Warehouse(to), staging = Bin(Unique("RCV"), toId, receiving: true);
            Bin(shelfCode, toId);
            var sku = Sku(Unique("SKU"));
            // Makes a received serial in staging under the given parent. `isPallet` decides
            // whether it is itself a pallet.
            long Child(long parentId, bool isPallet) => Insert("a_item_serial", new { Serial = Unique("SN"), ItemMasterId = sku.Item, ItemUomId = sku.Uom, BinId = staging, Qty = 1, IsActive = 1, IsReceived = 1, IsPallet = isPallet, Packages = 1, ParentSerialId = parentId, CreatedBy = 1, EntityId = 1 });
            // Outer pallet with Packages 2. It is not on the receiving line itself.
            long palletId = Insert("a_item_serial", new { Serial = pallet, EncodedEPC = pallet, ItemMasterId = sku.Item, ItemUomId = sku.Uom, BinId = staging, Qty = 1, IsActive = 1, IsReceived = 1, IsPallet = 1, Packages = 2, CreatedBy = 1, EntityId = 1 });
            // Inner pallet under the outer one.
            long inner = Child(palletId, true);
            long receivingId = Insert("a_receiving", new { CompanyId, WarehouseId = toId, ReceivingRefNo = Unique("PO"), DocType = "PO", IsActive = 1, IsReceived = 1, CreatedBy = 1 });
            long detailId = Insert("a_receiving_detail", new { ReceivingId = receivingId, LineNo = 1, ItemMasterId = sku.Item, ItemUomId = sku.Uom, Qty = 3, GeneratedQty = 3, ReceivedQty = 3, IsActive = 1, CreatedBy = 1 });
            // Three receiving serials on a line of 3: the inner pallet, a child of the inner
            // pallet and a direct child of the outer pallet.
            foreach (long child in new[] { inner, Child(inner, false), Child(palletId, false) })
                Insert("a_receiving_serial", new { ReceivingDetailId = detailId, ReceivingId = receivingId, ItemSerialId = child, Qty = 1, IsActive = 1, IsPrinted = 1, IsReceived = 1, CreatedBy = 1 });
            // Picking in a separate source warehouse for the outer pallet, so a delivery order can
            // be built on it.
            var picking = PickingFor(Warehouse(Unique("WH")), sku, palletId, picked: true);
            var delivery = DeliveryOrderFor(deliveryNo, picking.Order, sku, palletId, picking.PickingSerial);
            // Marks the order as a transfer and its delivery order serial as received. Putaway by
            // delivery order is then the next step for the pallet.
            Scalar("UPDATE a_order SET IsTransfer = 1 WHERE OrderId = @order; UPDATE a_delivery_order_serial SET IsReceived = 1 WHERE DeliveryOrderSerialId = @serial", new { order = picking.Order, serial = delivery.DeliveryOrderSerial });
            HttpClient client = await LoginAsync();

            // Only the outer pallet's serial is sent.
            JObject putaway = await CallAsync(client, HttpMethod.Put, "/api/v1/jalnoto/Receiving/UpdateDeliveryOrderSerialBin", new { Warehouse = new { Code = to }, BinCode = shelfCode, ItemSerialList = new[] { new { SerialNo = pallet, OrderNo = deliveryNo } } });

            Assert.True((bool)putaway["success"], putaway.ToString());
            // PutawayQty 3 means all three receiving serials under the pallet were counted,
            // including the one two levels down.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_receiving_detail WHERE ReceivingDetailId = @detailId AND PutawayQty = 3", new { detailId }));
        }

        /// <summary>
        /// Closing a receiving order with no lines still closes it and records who closed it.
        /// </summary>
        [Fact]
        public async Task Garvonia_receiving_doc_close_closes_an_order_that_has_no_lines()
        {
            Grant("Batch", "ADD");
            string wh = Unique("WH"), orderNo = Unique("PO");
            long warehouseId = Warehouse(wh);
            // Header only, with no receiving details.
            Insert("a_receiving", new { CompanyId, WarehouseId = warehouseId, ReceivingRefNo = orderNo, DocType = "PO", IsActive = 1, CreatedBy = 1 });
            HttpClient client = await LoginAsync();

            JObject closed = await CallAsync(client, HttpMethod.Post, "/api/v1/garvonia/Receiving/UpdateReceivingOrderDoc", new { OrderNo = orderNo, DocType = "PO", UpdateType = "Close", Warehouse = new { Code = wh } });

            Assert.True((bool)closed["success"], closed.ToString());
            // IsClosed is set and ClosedBy is filled.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_receiving WHERE ReceivingRefNo = @orderNo AND IsClosed = 1 AND ClosedBy IS NOT NULL", new { orderNo }));
        }

        /// <summary>
        /// For each pair of routes and doc type, an order made by the create route can be found and
        /// updated by the update route of the same type. The update sets the remark.
        /// </summary>
        [Theory]
        [InlineData("v1/garvonia/Receiving/CreateReceivingOrderDoc", "v1/garvonia/Receiving/UpdateReceivingOrderDoc", "PO")]
        [InlineData("v1/garvonia/Receiving/CreateReceivingOrderDoc", "v1/garvonia/Receiving/UpdateReceivingOrderDoc", "Transfer")]
        [InlineData("v1/jalnoto/Receiving/CreateReceivingOrderDoc", "v1/jalnoto/Receiving/UpdateReceivingOrderDoc", "ASN")]
        [InlineData("v1/integration/ReceivingIntegration/CreateReceivingOrderDocIntg", "v1/integration/ReceivingIntegration/UpdateReceivingOrderDocIntg", "GR")]
        [InlineData("v1/integration/ReceivingIntegration/CreateMultiReceivingOrderDoc", "v1/integration/ReceivingIntegration/UpdateReceivingOrderDocIntg", "GRN")]
        public async Task A_receiving_doc_made_by_the_create_action_is_found_by_the_update_action_of_its_type(string createRoute, string updateRoute, string docType)
        {
            // Grants the rights the different route pairs check.
            Grant("Batch", "ADD");
            Grant("Receiving", "Create");
            Grant("Receiving", "Update");
            string wh = Unique("WH"), orderNo = Unique("PO"), vendor = Unique("V");
            Warehouse(wh);
            Insert("a_vendor", new { CompanyId, Code = vendor, Description = vendor, IsActive = 1, CreatedBy = 1 });
            string[] codes = { Unique("SKU"), Unique("SKU") };
            foreach (string code in codes)
                Sku(code);
            // One body shape serves every route. It carries the warehouse both as an object and as
            // a plain code, plus a vendor, and two lines of 2 units.
            var order = new { OrderNo = orderNo, DocType = docType, Warehouse = new { Code = wh }, WarehouseCode = wh, Vendor = vendor, OrderDetails = codes.Select(code => new { ItemMasterCode = code, ItemUomCode = "PCS", OrderQty = 2 }) };
            HttpClient client = await LoginAsync();

            // The multi-create route takes the order inside an `Orders` array. The cast to object
            // gives both branches of the conditional one type.
            JObject created = await CallAsync(client, HttpMethod.Post, "/api/" + createRoute, createRoute.Contains("Multi") ? new { Orders = new[] { order } } : (object)order);
            Assert.True((bool)created["success"], created.ToString());

            // The update sends no details, only the new remark and update type "Update".
            JObject updated = await CallAsync(client, HttpMethod.Post, "/api/" + updateRoute, new { OrderNo = orderNo, DocType = docType, UpdateType = "Update", Remark = "changed", Warehouse = new { Code = wh }, WarehouseCode = wh });

            Assert.True((bool)updated["success"], updated.ToString());
            // The receiving is matched by number and doc type, so the update found the document
            // the create route wrote.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_receiving WHERE ReceivingRefNo = @orderNo AND DocType = @docType AND Remark = 'changed'", new { orderNo, docType }));
        }

        /// <summary>
        /// A packing list posted with an EPC creates a received serial and counts it in the
        /// warehouse summary.
        /// </summary>
        [Fact]
        public async Task Keysight_packing_list_receives_its_epcs_into_the_stock_summaries()
        {
            Grant("Receiving", "Create");
            // The packing lists go to the warehouse of code Keysight.
            long warehouseId = Count("SELECT WarehouseId FROM a_warehouse WHERE Code = 'Keysight' ORDER BY IsActive DESC, WarehouseId LIMIT 1");
            // The value 0 is taken as no warehouse found. One is then made with a receiving bin.
            if (warehouseId == 0)
            {
                warehouseId = Warehouse("Keysight");
                Bin(Unique("RCV"), warehouseId, receiving: true);
            }
            // The item code is new, so the item behind the summary checked below is one the route
            // made.
            string sku = Unique("SKU"), epc = Unique("EPC");
            HttpClient client = await LoginAsync();

            // The release and ship numbers are optional and left out.
            JObject created = await CallAsync(client, HttpMethod.Post, "/api/v1/keysight/PLRegister/CreateNewPL", new { DODetails = new[] { new { PACKING_SLIP = Unique("PS"),
                EPC_DETAILS = new[] { new { EPC_CODE = epc, ITEM_NUMBER = sku, PO_LINE_NUM = "1", PO_NUMBER = Unique("PO"), QUANTITY = 1, VENDOR_NAME = Unique("V") } } } } });

            Assert.True((bool)created["success"], created.ToString());
            // The serial for the EPC exists and is received.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_item_serial WHERE EncodedEPC = @epc AND IsReceived = 1", new { epc }));
            // The warehouse summary of that warehouse counts 1 for the item with the posted code.
            Assert.Equal(1L, Count(@"SELECT COUNT(*) FROM a_warehouse_summary s JOIN a_item_master m ON m.ItemMasterId = s.ItemMasterId
                WHERE m.Code = @sku AND s.WarehouseId = @warehouseId AND s.Count = 1", new { sku, warehouseId }));
        }

        /// <summary>
        /// The issue-out route, called without a login, fails with a message for an unknown serial
        /// id. For a known serial it marks it picked and issued and stores the user id sent.
        /// </summary>
        [Fact]
        public async Task Obrinor_gantry_issue_out_issues_the_scanned_serials_for_the_user_and_fails_on_unknown_ids()
        {
            long serialId = Serial(Unique("SN"), Sku(Unique("SKU")), Bin(Unique("BIN")));
            // A plain client with no API key and no login.
            HttpClient client = Factory.CreateClient();

            // Serial list holding only int.MaxValue.
            JObject unknown = await CallAsync(client, HttpMethod.Post, "/api/v2/obrinor/Outbound/PostValidTransaction", new { UserId = 1, SerialList = new[] { int.MaxValue } });
            Assert.False((bool)unknown["success"]);
            // The failure must come with a non-empty message.
            Assert.False(string.IsNullOrEmpty((string)unknown["message"]), unknown.ToString());

            JObject issued = await CallAsync(client, HttpMethod.Post, "/api/v2/obrinor/Outbound/PostValidTransaction", new { UserId = 1, SerialList = new[] { serialId } });
            Assert.True((bool)issued["success"], issued.ToString());
            // ReservedInt is checked against 1, the UserId sent in the request.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_item_serial WHERE ItemSerialId = @serialId AND IsPicked = 1 AND IsIssued = 1 AND ReservedInt = 1", new { serialId }));
        }

        /// <summary>
        /// Disposing expired serials puts them on a new disposal that is active and not yet
        /// approved or cancelled, with the reason code "EXPIRED".
        /// </summary>
        [Fact]
        public async Task Obrinor_gantry_dispose_expired_puts_the_serials_on_a_new_active_disposal_with_the_expired_reason()
        {
            long serialId = Serial(Unique("SN"), Sku(Unique("SKU")), Bin(Unique("BIN")));
            // A plain client with no API key and no login.
            HttpClient client = Factory.CreateClient();

            JObject disposed = await CallAsync(client, HttpMethod.Post, "/api/v2/obrinor/Outbound/PostExpiredTransaction", new { UserId = 1, SerialList = new[] { serialId } });

            Assert.True((bool)disposed["success"], disposed.ToString());
            // The disposal serial is active and not completed. The disposal is expected in the
            // fixture's WarehouseId, and the linked reason has code "EXPIRED" and is active.
            Assert.Equal(1L, Count(@"SELECT COUNT(*) FROM a_disposal_serial s JOIN a_disposal d ON d.DisposalId = s.DisposalId JOIN a_dispose_reason r ON r.DisposeReasonId = s.DisposeReasonId
                WHERE s.ItemSerialId = @serialId AND s.IsActive = 1 AND s.IsCompleted = 0 AND d.WarehouseId = @WarehouseId AND d.IsActive = 1 AND d.IsApproved = 0 AND d.IsCancelled = 0
                AND r.Code = 'EXPIRED' AND r.IsActive = 1", new { serialId, WarehouseId }));
        }

        /// <summary>
        /// Transfer-in moves a serial from another warehouse to the receiving staging bin of the
        /// destination. It records a TransferIn transaction whose transaction warehouse is the
        /// destination.
        /// </summary>
        [Fact]
        public async Task Rennotra_transfer_in_moves_serials_to_the_receiving_staging_bin_of_the_destination_with_a_transfer_in_record()
        {
            Grant("Receiving", "Edit");
            string wh = Unique("WH");
            long warehouseId = Warehouse(wh);
            long staging = Bin(Unique("RCV"), warehouseId, receiving: true);
            // The serial starts in a bin of a second, unnamed warehouse.
            long serialId = Serial(Unique("SN"), Sku(Unique("SKU")), Bin(Unique("BIN"), Warehouse(Unique("WH"))));
            HttpClient client = await LoginAsync();

            JObject moved = await CallAsync(client, HttpMethod.Put, "/api/v2/rennotra/MarkSold/UpdateRennotraSerialBin", new
            {
                Warehouse = new { WarehouseId = warehouseId, Code = wh }, ItemSerialList = new[] { new { ItemSerialId = serialId } }
            });

            Assert.True((bool)moved["success"], moved.ToString());
            // The query reads BinId, which must equal the staging bin made for the destination.
            Assert.Equal(staging, Count("SELECT BinId FROM a_item_serial WHERE ItemSerialId = @serialId", new { serialId }));
            // Exactly one TransferIn transaction detail exists for the serial.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_item_tran t JOIN a_item_tran_detail d ON d.ItemTranId = t.ItemTranId WHERE d.ItemSerialId = @serialId AND t.TranType = 'TransferIn'", new { serialId }));
            // The TransferIn transaction records the destination as its transaction warehouse.
            Assert.Equal(warehouseId, Count("SELECT t.TransactionWarehouseId FROM a_item_tran t JOIN a_item_tran_detail d ON d.ItemTranId = t.ItemTranId WHERE d.ItemSerialId = @serialId AND t.TranType = 'TransferIn'", new { serialId }));
        }

        /// <summary>
        /// A transfer made by transfer picking is received into the destination's arrival bin and
        /// then put away on a shelf. The zone summaries of the two bins follow the serial.
        /// </summary>
        [Fact]
        public async Task Rennotra_transfer_receiving_and_putaway_count_the_serial_in_the_zones_of_the_destination()
        {
            Grant("Picking", "Edit");
            Grant("Transfer", "Transfer");
            Grant("Putaway", "Putaway");
            string from = Unique("WH"), to = Unique("WH"), serial = Unique("SN"), shelf = Unique("BIN");
            long fromId = Warehouse(from), toId = Warehouse(to);
            // Issuance bin of the source warehouse, needed by transfer picking.
            Bin(Unique("ISS"), fromId, issuance: true);
            // Arrival bin flagged for receiving, and the shelf bin.
            long arrival = Bin(Unique("RCV"), toId, receiving: true), shelfId = Bin(shelf, toId);
            long serialId = Serial(serial, Sku(Unique("SKU")), Bin(Unique("BIN"), fromId));
            HttpClient client = await LoginAsync();
            // Creates the transfer picking for the serial from the source to the destination.
            JObject picked = await CallAsync(client, HttpMethod.Post, "/api/v1/Picking/CreateTransferPicking", new { Warehouse = new { Code = from }, DestinationLocation = new { Code = to }, ItemSerialList = new[] { new { SerialNo = serial } } });
            Assert.True((bool)picked["success"], picked.ToString());
            // Finds the delivery order number the transfer produced by walking back from the
            // serial through its picking serial and delivery order serial. Receiving and putaway
            // both name the serial by this order number.
            var item = new[] { new { SerialNo = serial, OrderNo = (string)Scalar(@"SELECT d.DeliveryRefNo FROM a_delivery_order d JOIN a_delivery_order_detail dd ON dd.DeliveryOrderId = d.DeliveryOrderId
                JOIN a_delivery_order_serial ds ON ds.DeliveryOrderDetailId = dd.DeliveryOrderDetailId JOIN a_picking_serial ps ON ps.PickingSerialId = ds.PickingSerialId WHERE ps.ItemSerialId = @serialId", new { serialId }) } };
            // Lists the zone summary counts of the zones of the two bins in bin id order. The
            // arrival bin was inserted first.
            string Zones() => (string)Scalar("SELECT GROUP_CONCAT(FLOOR(s.Count) ORDER BY b.BinId) FROM a_bin b JOIN a_zone_summary s ON s.ZoneId = b.ZoneId WHERE b.BinId IN (@arrival, @shelfId)", new { arrival, shelfId });

            JObject received = await CallAsync(client, HttpMethod.Put, "/api/v2/rennotra/Receiving/UpdateDeliveryOrderReceiving", new { Warehouse = new { Code = to }, ItemSerialList = item });
            Assert.True((bool)received["success"], received.ToString());
            // "1": after receiving, one zone summary row among the two bins' zones holds 1.
            Assert.Equal("1", Zones());

            JObject putaway = await CallAsync(client, HttpMethod.Put, "/api/v2/rennotra/Receiving/UpdateDeliveryOrderSerialBin", new { Warehouse = new { Code = to }, BinCode = shelf, ItemSerialList = item });
            Assert.True((bool)putaway["success"], putaway.ToString());
            // "0,1": after putaway the arrival bin's zone is down to 0 and the shelf's zone holds
            // 1.
            Assert.Equal("0,1", Zones());
        }

        /// <summary>
        /// Transfer putaway of a loose serial, delivered beside a packed serial on the same
        /// delivery line, moves only the loose serial. The putaway bin's zone counts it once.
        /// </summary>
        [Fact]
        public async Task Valrito_transfer_putaway_of_a_loose_serial_beside_a_packed_one_counts_it_in_the_putaway_bins_zone()
        {
            Grant("Putaway", "Putaway");
            string to = Unique("WH"), loose = Unique("SN"), shelfCode = Unique("SHF"), deliveryNo = Unique("DO");
            long toId = Warehouse(to);
            long arrival = Bin(Unique("RCV"), toId, receiving: true), shelf = Bin(shelfCode, toId);
            var sku = Sku(Unique("SKU"));
            // Both serials wait in the arrival bin.
            long packedId = Serial(Unique("SN"), sku, arrival), looseId = Serial(loose, sku, arrival);
            // Transfer order from an extra warehouse to the destination.
            long order = Insert("a_order", new { CompanyId, WarehouseId = Warehouse(Unique("WH")), DestinationWarehouseId = toId, IsTransfer = 1, RefNo = Unique("TR"), IsActive = 1, CreatedBy = 1 });
            // Delivery order already marked received, with one line of 2.
            long deliveryOrder = Insert("a_delivery_order", new { OrderId = order, DeliveryRefNo = deliveryNo, IsTransfer = 1, IsReceived = 1, IsActive = 1, CreatedBy = 1 });
            long detail = Insert("a_delivery_order_detail", new { DeliveryOrderId = deliveryOrder, ItemMasterId = sku.Item, ItemUomId = sku.Uom, Qty = 2, ReceivedQty = 2 });
            long packing = Insert("a_packing", new { PackingSerial = Unique("PACK"), TotalPackages = 1, IsActive = 1, CreatedBy = 1 });
            // The packed serial's picking serial belongs to a packing, and its delivery order
            // serial points at the packing serial instead of a picking serial.
            long packedPick = Insert("a_picking_serial", new { ItemSerialId = packedId, Qty = 1, IsActive = 1, IsPicked = 1, IsPacked = 1, PackingId = packing, CreatedBy = 1 });
            Insert("a_delivery_order_serial", new { DeliveryOrderDetailId = detail, ItemSerialId = packedId, IsReceived = 1, PackingSerialId = Insert("a_packing_serial", new { PackingId = packing, PickingSerialId = packedPick, IsActive = 1, CreatedBy = 1 }) });
            // The loose serial's delivery order serial points straight at its picking serial, with
            // no packing.
            Insert("a_delivery_order_serial", new { DeliveryOrderDetailId = detail, ItemSerialId = looseId, IsReceived = 1, PickingSerialId = Insert("a_picking_serial", new { ItemSerialId = looseId, Qty = 1, IsActive = 1, IsPicked = 1, CreatedBy = 1 }) });
            HttpClient client = await LoginAsync();

            // Only the loose serial is put away.
            JObject putaway = await CallAsync(client, HttpMethod.Put, "/api/v2/valrito/Receiving/UpdateDeliveryOrderSerialBin", new { Warehouse = new { Code = to }, BinCode = shelfCode, ItemSerialList = new[] { new { SerialNo = loose, OrderNo = deliveryNo } } });

            Assert.True((bool)putaway["success"], putaway.ToString());
            // The loose serial now lies in the shelf bin.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_item_serial WHERE ItemSerialId = @looseId AND BinId = @shelf", new { looseId, shelf }));
            // The shelf's zone summary holds exactly 1, so the packed serial was not moved or
            // counted with it.
            Assert.Equal(1L, Count(@"SELECT COUNT(*) FROM a_zone_summary z JOIN a_bin b ON b.ZoneId = z.ZoneId WHERE b.BinId = @shelf AND z.ItemMasterId = @item AND z.Count = 1", new { shelf, item = sku.Item }));
        }

        /// <summary>
        /// The picking serial query answers only the values found in the warehouse and drops the
        /// unknown one.
        /// </summary>
        [Fact]
        public async Task Valrito_picking_serial_query_answers_only_the_serials_found_in_the_warehouse()
        {
            Grant("Serials", "GetAll");
            long warehouseId = Warehouse(Unique("WH"));
            string serial = Unique("SN");
            // The serial gets its own EPC, but the query below sends the serial number in EpcNo.
            Serial(serial, Sku(Unique("SKU")), Bin(Unique("BIN"), warehouseId), Unique("E"));

            // One known and one unknown value.
            JObject found = await CallAsync(await LoginAsync(), HttpMethod.Post, "/api/v2/valrito/Data/GetSerialByEpcListPicking", new
            {
                Warehouse = new { WarehouseId = warehouseId }, SerialList = new[] { new { EpcNo = serial }, new { EpcNo = Unique("SN") } }
            });

            Assert.True((bool)found["success"], found.ToString());
            // Only the known value comes back, in `epcNo`.
            Assert.Equal(new[] { serial }, found["serialNos"].Select(x => (string)x["epcNo"]));
        }

        /// <summary>
        /// Registering a serial creates a received serial from the value, with the item's unit and
        /// the coordinates sent. Registering it again for another item moves it to that item.
        /// </summary>
        [Fact]
        public async Task Pelrinia_register_serial_creates_a_received_serial_with_its_location_and_then_moves_it_to_another_sku()
        {
            string epc = Unique("E");
            var first = Sku(Unique("SKU"));
            var second = Sku(Unique("SKU"));
            HttpClient client = await LoginAsync();

            // The coordinates are passed as strings.
            JObject created = await CallAsync(client, HttpMethod.Post, "/api/v2/POC/PELRINIA/RegisterSerial", new { serial = epc, itemMasterId = first.Item, longitude = "101.5", latitude = "3.1" });
            Assert.True((bool)created["success"], created.ToString());
            // The value becomes both Serial and EncodedEPC, with the item's unit. The coordinates
            // are kept in ReservedString and ReservedString2.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_item_serial WHERE EncodedEPC = @epc AND Serial = @epc AND ItemMasterId = @item AND ItemUomId = @uom AND IsReceived = 1 AND ReservedString = '101.5' AND ReservedString2 = '3.1'", new { epc, item = first.Item, uom = first.Uom }));

            // Same value for the second item, with no coordinates.
            await CallAsync(client, HttpMethod.Post, "/api/v2/POC/PELRINIA/RegisterSerial", new { serial = epc, itemMasterId = second.Item });
            // The serial with that EPC now belongs to the second item.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_item_serial WHERE EncodedEPC = @epc AND ItemMasterId = @item", new { epc, item = second.Item }));
        }

        /// <summary>
        /// The register route refuses a client without a token with 401 and writes no serial.
        /// </summary>
        [Fact]
        public async Task Pelrinia_register_serial_without_a_token_is_refused_and_writes_no_serial()
        {
            string epc = Unique("E");
            var sku = Sku(Unique("SKU"));

            HttpResponseMessage refused = await Factory.CreateClient().PostAsync("/api/v2/POC/PELRINIA/RegisterSerial", Json(new { serial = epc, itemMasterId = sku.Item, longitude = "101.5", latitude = "3.1" }));

            // The status code is checked, not a JSON body.
            Assert.Equal(System.Net.HttpStatusCode.Unauthorized, refused.StatusCode);
            Assert.Equal(0L, Count("SELECT COUNT(*) FROM a_item_serial WHERE EncodedEPC = @epc", new { epc }));
        }

        /// <summary>
        /// The latest EPC is the tag scanned last, even when that tag was already scanned earlier.
        /// </summary>
        [Fact]
        public async Task Poc_rfid_latest_epc_is_the_last_scanned_tag_also_when_it_was_scanned_before()
        {
            string first = Unique("E"), second = Unique("E");
            HttpClient client = ApiKeyClient();
            // Scans first, second, then first again.
            foreach (string epc in new[] { first, second, first })
                await CallAsync(client, HttpMethod.Post, "/api/v2/POC/RFID/PostRfidRaw", new { Serials = new[] { new { Epc = epc } } });

            JObject latest = await CallAsync(client, HttpMethod.Get, "/api/v2/POC/RFID/GetEpc");

            // GetEpc returns the first tag, which is the last one scanned.
            Assert.Equal(first, (string)latest["message"]);
        }

        /// <summary>
        /// Putaway by bin code creates an active bin for an unknown code and moves the serials into
        /// it.
        /// </summary>
        [Fact]
        public async Task Demo_putaway_by_bin_code_makes_an_unknown_bin_and_moves_the_serials_into_it()
        {
            string code = Unique("BIN");
            long serialId = Serial(Unique("SN"), Sku(Unique("SKU")), Bin(Unique("BIN")));
            HttpClient client = await LoginAsync();

            // The code sent matches no bin made in this test.
            JObject moved = await CallAsync(client, HttpMethod.Put, "/api/v2/demo/General/UpdatePutawayByBinCode", new { BinCode = code, SerialId = new[] { serialId } });

            Assert.True((bool)moved["success"], moved.ToString());
            // The serial now lies in an active bin with that code.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_item_serial s JOIN a_bin b ON b.BinId = s.BinId WHERE s.ItemSerialId = @serialId AND b.Code = @code AND b.IsActive = 1", new { serialId, code }));
        }

        /// <summary>
        /// The inventory query answers the stock of each listed SKU in the named store.
        /// </summary>
        [Fact]
        public async Task Dsr_inventory_query_answers_the_stock_of_each_listed_sku_in_the_store()
        {
            string wh = Unique("WH"), first = Unique("SKU"), second = Unique("SKU");
            long warehouseId = Warehouse(wh);
            // Two SKUs with warehouse summary counts of 5 and 3.
            foreach (var (code, count) in new[] { (first, 5), (second, 3) })
            {
                var sku = Sku(code);
                Insert("a_warehouse_summary", new { WarehouseId = warehouseId, ItemMasterId = sku.Item, ItemUomId = sku.Uom, Count = count, IsActive = 1 });
            }

            // The SKU codes are sent as one comma-separated string.
            JObject found = await CallAsync(ApiKeyClient(), HttpMethod.Get, "/api/v1/dsr/Data/GetInventory", new { queryType = 1, skuCodes = first + "," + second, StoreInfo = new { code = wh } });

            Assert.Equal("0000", (string)found["code"]);
            // Pairs of "code=count" are compared after sorting, so the answer may list SKUs in any
            // order.
            Assert.Equal(new[] { first + "=5", second + "=3" }.OrderBy(x => x), found["data"].Select(d => (string)d["skuCode"] + "=" + (int)d["inventory"]).OrderBy(x => x));
            // Every row names the store code.
            Assert.All(found["data"], d => Assert.Equal(wh, (string)d["storeCode"]));
        }

        /// <summary>
        /// Posting arrivals for a receiving marks the receiving, each received line and its serial
        /// as posted. Each line records its received quantity as posted and the delivery note
        /// number on its serial.
        /// </summary>
        [Fact]
        public async Task Lannedor_report_arrivals_posts_the_received_rows_and_marks_them_and_their_serials_posted()
        {
            string refNo = Unique("PO"), deliveryNote = Unique("DN");
            long warehouseId = Warehouse(Unique("WH"));
            long bin = Bin(Unique("BIN"), warehouseId);
            // Receiving header for the reference sent to the route.
            long receivingId = Insert("a_receiving", new { CompanyId, WarehouseId = warehouseId, ReceivingRefNo = refNo, IsActive = 1, CreatedBy = 1 });
            foreach (var sku in new[] { Sku(Unique("SKU")), Sku(Unique("SKU")) })
            {
                // Each of the two SKUs gets a line of 2 with 1 received, and its item id as
                // IntegrationKey. Both lines have LineNo 1.
                long detail = Insert("a_receiving_detail", new { ReceivingId = receivingId, LineNo = 1, ItemMasterId = sku.Item, ItemUomId = sku.Uom, Qty = 2, ReceivedQty = 1, IntegrationKey = sku.Item, IsActive = 1, CreatedBy = 1 });
                // One received serial per line.
                Insert("a_receiving_serial", new { ReceivingDetailId = detail, ItemSerialId = Serial(Unique("SN"), sku, bin), Qty = 1, IsActive = 1, IsReceived = 1, CreatedBy = 1 });
            }

            await CallAsync(ApiKeyClient(), HttpMethod.Post, "/api/v1/lannedor/Sync/post-report-arrivals", new { RefNo = refNo, SupplierDONo = deliveryNote });

            // Two rows, one per line. The receiving is posted, each line has PostedQty 1 and is
            // posted, and each serial is posted with Remarks set to the delivery note number.
            Assert.Equal(2L, Count(@"SELECT COUNT(*) FROM a_receiving r JOIN a_receiving_detail d ON d.ReceivingId = r.ReceivingId JOIN a_receiving_serial s ON s.ReceivingDetailId = d.ReceivingDetailId
                WHERE r.ReceivingId = @receivingId AND r.IsPosted = 1 AND d.PostedQty = 1 AND d.IsPosted = 1 AND s.IsPosted = 1 AND s.Remarks = @deliveryNote", new { receivingId, deliveryNote }));
        }

        /// <summary>
        /// Cancelling an issued delivery order with an invalid PO rejects the order and undoes
        /// picking and issue. With a valid PO it reopens the issue and keeps the serial picked. A
        /// stray serial on a dropped picking line does not stop that.
        /// </summary>
        [Fact]
        public async Task Aps_delivery_order_cancel_rejects_the_order_when_the_po_is_invalid_and_reopens_its_issue_when_valid()
        {
            long warehouseId = Warehouse(Unique("WH"));
            var sku = Sku(Unique("SKU"));
            HttpClient client = ApiKeyClient();
            // Builds an issued order, picking and serial with a delivery order, optionally adds a
            // stray serial, posts the cancel with the PO flag and returns the order and serial
            // ids.
            async Task<(long Order, long Serial)> Cancel(bool poValid, bool stray = false)
            {
                long serialId = Serial(Unique("SN"), sku, Bin(Unique("ISS"), warehouseId, issuance: true));
                // PickingFor returns the order, picking, picking detail and picking serial ids,
                // which are used below.
                var (orderId, pickingId, pickingDetailId, pickingSerialId) = PickingFor(warehouseId, sku, serialId, picked: true);
                if (stray) // a serial of a picking line dropped before the delivery order was made, so on no delivery order serial
                    Insert("a_picking_serial", new { PickingDetailId = Insert("a_picking_detail", new { PickingId = pickingId, OrderDetailId = Count("SELECT OrderDetailId FROM a_picking_detail WHERE PickingDetailId = @pickingDetailId", new { pickingDetailId }), Qty = 1, IsActive = 0, CreatedBy = 1 }),
                        ItemSerialId = Serial(Unique("SN"), sku, Bin(Unique("PK"), warehouseId)), Qty = 1, IsActive = 1, CreatedBy = 1 });
                // Marks the order, picking and serial as issued and the delivery order as issued,
                // as after a full issue.
                Scalar(@"UPDATE a_order SET IsIssuedDO = 1, IsIssued = 1, IssuedDate = NOW() WHERE OrderId = @orderId; UPDATE a_picking SET IsIssuedDO = 1, IsIssued = 1 WHERE PickingId = @pickingId;
                    UPDATE a_item_serial SET IsPicked = 1, IsIssued = 1 WHERE ItemSerialId = @serialId", new { orderId, pickingId, serialId });
                string deliveryNo = Unique("DO");
                DeliveryOrderFor(deliveryNo, orderId, sku, serialId, pickingSerialId);
                // Cancels by delivery order number with the given PO flag.
                await CallAsync(client, HttpMethod.Post, "/api/v1/aps/DeliveryOrder/Cancel", new { DORefNo = deliveryNo, POValid = poValid });
                return (orderId, serialId);
            }

            var rejected = await Cancel(false);
            // Invalid PO: the order is rejected with a rejecter recorded, the picking is
            // cancelled, and the serial is neither picked nor issued.
            Assert.Equal(1L, Count(@"SELECT COUNT(*) FROM a_order o JOIN a_picking p ON p.OrderId = o.OrderId JOIN a_item_serial s ON s.ItemSerialId = @Serial
                WHERE o.OrderId = @Order AND o.IsRejected = 1 AND o.RejectedBy IS NOT NULL AND p.IsCancelled = 1 AND s.IsPicked = 0 AND s.IsIssued = 0", new { rejected.Order, rejected.Serial }));

            var reopened = await Cancel(true);
            // Valid PO: order and picking are no longer issued and not rejected or cancelled. The
            // serial stays picked but is no longer issued.
            Assert.Equal(1L, Count(@"SELECT COUNT(*) FROM a_order o JOIN a_picking p ON p.OrderId = o.OrderId JOIN a_item_serial s ON s.ItemSerialId = @Serial
                WHERE o.OrderId = @Order AND o.IsRejected = 0 AND o.IsIssuedDO = 0 AND o.IsIssued = 0 AND p.IsIssued = 0 AND p.IsCancelled = 0 AND s.IsPicked = 1 AND s.IsIssued = 0", new { reopened.Order, reopened.Serial }));

            // A valid cancel again, this time with the stray serial.
            var strayed = await Cancel(true, stray: true);
            // The order is still reopened, so the stray serial on the inactive picking line did
            // not block the cancel.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_order WHERE OrderId = @Order AND IsIssuedDO = 0 AND IsIssued = 0", new { strayed.Order }));
        }

        /// <summary>
        /// Loose disposal moves the quantity from a loose carton into a new carton in the disposal
        /// bin, at zero unit cost. It records an adjustment of that quantity on the loose carton.
        /// </summary>
        [Fact]
        public async Task Aps_loose_disposal_moves_the_quantity_into_the_item_disposal_carton_and_records_the_adjustment()
        {
            string looseType = Unique("LT"), adjustmentType = Unique("ADJ");
            long warehouseId = Warehouse(Unique("WH"));
            long zone = Insert("a_zone", new { WarehouseId = warehouseId, Code = Unique("Z"), IsActive = 1, CreatedBy = 1 });
            // Bin of type code "DISPOSAL", where the disposed quantity goes.
            long disposalBin = Insert("a_bin", new { ZoneId = zone, BinTypeId = Insert("a_bin_type", new { Code = "DISPOSAL", IsActive = 1, CreatedBy = 1 }), Code = Unique("DSP"), IsActive = 1, CreatedBy = 1, CompanyId });
            // Loose bin of a unique type. The request names this type through `Code`.
            long looseBin = Insert("a_bin", new { ZoneId = zone, BinTypeId = Insert("a_bin_type", new { Code = looseType, IsActive = 1, CreatedBy = 1 }), Code = Unique("LSE"), IsActive = 1, CreatedBy = 1, CompanyId });
            Insert("a_adjustment_type", new { Code = adjustmentType, IsActive = 1, CreatedBy = 1 });
            var sku = Sku(Unique("SKU"));
            // Loose carton of 10 with ReservedFlag 1.
            long looseId = Insert("a_item_serial", new { Serial = Unique("LS"), ItemMasterId = sku.Item, ItemUomId = sku.Uom, BinId = looseBin, Qty = 10, ReservedFlag = 1, IsActive = 1, IsReceived = 1, CreatedBy = 1 });
            HttpClient client = ApiKeyClient();

            // NewQty 3 is the quantity to dispose of.
            JObject disposed = await CallAsync(client, HttpMethod.Post, "/api/v2/aps/Adjustment/UpdateLooseDisposal", new
            {
                AdjustmentTypeCode = adjustmentType, Code = looseType, ItemMasterId = sku.Item, ItemUomId = sku.Uom, NewQty = 3, WarehouseId = warehouseId, Reason = "damaged"
            });

            Assert.True((bool)disposed["success"], disposed.ToString());
            // 10 − 3 = 7 remain in the loose carton.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_item_serial WHERE ItemSerialId = @looseId AND Qty = 7", new { looseId }));
            // The new carton in the disposal bin holds 3, keeps ReservedFlag 1 and has UnitCost 0.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_item_serial WHERE ItemMasterId = @item AND BinId = @disposalBin AND Qty = 3 AND ReservedFlag = 1 AND IsActive = 1 AND UnitCost = 0",
                new { item = sku.Item, disposalBin }));
            // The adjustment carries the reason and adjusts the loose carton by 3.
            Assert.Equal(1L, Count(@"SELECT COUNT(*) FROM a_adjustment a JOIN a_adjustment_serial s ON s.AdjustmentId = a.AdjustmentId
                WHERE a.WarehouseId = @warehouseId AND a.Reason = 'damaged' AND s.ItemSerialId = @looseId AND s.QtyToAdjust = 3", new { warehouseId, looseId }));
        }

        /// <summary>
        /// The pallet putaway suggestion lists the active bin of the zone mapped to the SKU and
        /// leaves out an inactive bin of the same zone, although both are empty.
        /// </summary>
        [Fact]
        public async Task Aps_pallet_putaway_suggestion_skips_an_inactive_empty_bin_of_a_mapped_zone()
        {
            Grant("Putaway", "PUT");
            long warehouseId = Warehouse(Unique("WH"));
            long zone = Insert("a_zone", new { WarehouseId = warehouseId, Code = Unique("Z"), IsActive = 1, CreatedBy = 1 });
            long binType = Insert("a_bin_type", new { Code = Unique("GEN"), IsActive = 1, CreatedBy = 1 });
            // Both bins share the zone and bin type. Only IsActive differs.
            long active = Insert("a_bin", new { ZoneId = zone, BinTypeId = binType, Code = Unique("B"), IsActive = 1, CreatedBy = 1, CompanyId });
            long inactive = Insert("a_bin", new { ZoneId = zone, BinTypeId = binType, Code = Unique("B"), IsActive = 0, CreatedBy = 1, CompanyId });
            var sku = Sku(Unique("SKU"));
            // Maps the SKU to the zone, so that zone's bins are candidates.
            Insert("a_sku_zone_map", new { ItemMasterId = sku.Item, ZoneId = zone, CreatedBy = 1 });
            long staging = Bin(Unique("RCV"), warehouseId, receiving: true);
            // The pallet waits in staging with one child serial inserted under it.
            long pallet = Serial(Unique("PLT"), sku, staging);
            Insert("a_item_serial", new { Serial = Unique("SN"), ItemMasterId = sku.Item, ItemUomId = sku.Uom, BinId = staging, ParentSerialId = pallet, Qty = 1, IsActive = 1, IsReceived = 1, CreatedBy = 1 });

            JObject suggested = await CallAsync(await LoginAsync(), HttpMethod.Get, $"/api/v2/aps/Receiving/GetPutawayBinSuggestion?ItemSerialId={pallet}&WarehouseId={warehouseId}&IsPallet=true");

            Assert.True((bool)suggested["success"], suggested.ToString());
            // Collects the suggested bin ids.
            var bins = suggested["bins"].Select(b => (long)b["binId"]).ToList();
            // The active bin must be offered.
            Assert.Contains(active, bins);
            // The inactive bin must not be offered.
            Assert.DoesNotContain(inactive, bins);
        }

        /// <summary>
        /// Receiving putaway moves the serial from the receiving staging bin to the putaway staging
        /// bin. It marks the serial received, records a Putaway transaction between the two bins
        /// and counts the quantity in the putaway bin's summary.
        /// </summary>
        [Fact]
        public async Task Aps_receiving_putaway_moves_the_serial_to_the_putaway_staging_bin_with_its_transaction_and_bin_summary()
        {
            Grant("Putaway", "PUT");
            long warehouseId = Warehouse(Unique("WH"));
            // Receiving staging bin and putaway staging bin of the same warehouse.
            long staging = Bin(Unique("RCV"), warehouseId, receiving: true), putaway = Bin(Unique("PAS"), warehouseId, putaway: true);
            // The SKU is made with the unit "CTN".
            var sku = Sku(Unique("SKU"), "CTN");
            // Serial of 3 in receiving staging, not flagged received.
            long serialId = Insert("a_item_serial", new { Serial = Unique("SN"), ItemMasterId = sku.Item, ItemUomId = sku.Uom, BinId = staging, Qty = 3, UnitCost = 2.5m, IsActive = 1, CreatedBy = 1 });

            JObject moved = await CallAsync(await LoginAsync(), HttpMethod.Put, "/api/v2/aps/Receiving/UpdateReceivingPutaway", new { WarehouseId = warehouseId, SerialId = new[] { serialId } });

            Assert.True((bool)moved["success"], moved.ToString());
            // The serial is in the putaway bin and now flagged received.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_item_serial WHERE ItemSerialId = @serialId AND BinId = @putaway AND IsReceived", new { serialId, putaway }));
            // The Putaway transaction runs from the staging bin to the putaway bin.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_item_tran t JOIN a_item_tran_detail d ON d.ItemTranId = t.ItemTranId WHERE d.ItemSerialId = @serialId AND t.TranType = 'Putaway' AND t.OriginBinId = @staging AND t.DestinationBinId = @putaway", new { serialId, staging, putaway }));
            // The putaway bin's summary counts 3 for the item.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_bin_summary WHERE BinId = @putaway AND ItemMasterId = @item AND Count = 3", new { putaway, item = sku.Item }));
        }

        /// <summary>
        /// Pairing data is stored as JSON on the receiving lines of the stock order. A record id
        /// sent again adds its quantity to the known record, and the receiving becomes active.
        /// </summary>
        [Fact]
        public async Task Valrito_pairing_data_is_kept_on_the_receiving_lines_and_adds_to_a_known_record()
        {
            string wh = Unique("WH"), stockOrder = Unique("STO");
            long warehouseId = Warehouse(wh);
            var first = Sku(Unique("PART"));
            var second = Sku(Unique("PART"));
            // Posted transfer order with the stock order number.
            long order = Insert("a_order", new { CompanyId, WarehouseId = warehouseId, RefNo = stockOrder, IsTransfer = 1, IsPosted = 1, IsActive = 1, CreatedBy = 1 });
            // Receiving with the same number, inserted inactive.
            long receiving = Insert("a_receiving", new { WarehouseId = warehouseId, ReceivingRefNo = stockOrder, DocType = "Transfer", IsActive = 0, CreatedBy = 1 });
            foreach (var part in new[] { first, second })
            {
                // Each part gets an order line and a receiving line of 3.
                Insert("a_order_detail", new { OrderId = order, LineNo = 1, ItemMasterId = part.Item, ItemUomId = part.Uom, Qty = 3, IsPosted = 1, IsActive = 1, CreatedBy = 1 });
                Insert("a_receiving_detail", new { ReceivingId = receiving, LineNo = 1, ItemMasterId = part.Item, ItemUomId = part.Uom, Qty = 3, IsActive = 1, CreatedBy = 1 });
            }
            // The part codes are read back, because records name parts by code.
            string firstCode = (string)Scalar("SELECT Code FROM a_item_master WHERE ItemMasterId = @id", new { id = first.Item });
            string secondCode = (string)Scalar("SELECT Code FROM a_item_master WHERE ItemMasterId = @id", new { id = second.Item });
            HttpClient client = await LoginAsync();
            // Builds one product record. Batch and charge numbers are derived from the id.
            object Record(int id, string part, int qty) => new { ProductRecordId = id, StockOrderNumber = stockOrder, DeliveryNoteNumber = "DN1", Quantity = qty, BatchNumber = "B" + id, ChargeNumber = "C" + id, PartNumber = part };

            // Record 1 (first part, 2) and record 2 (second part, 1) in one call. Every entry of
            // `responseDetail` must succeed.
            JObject paired = await CallAsync(client, HttpMethod.Post, "/api/valrito/PostPairingData", new { ProductRecords = new[] { Record(1, firstCode, 2), Record(2, secondCode, 1) } });
            Assert.All(paired["responseDetail"], x => Assert.True((bool)x["success"], paired.ToString()));
            // Record 1 again with 5.
            await CallAsync(client, HttpMethod.Post, "/api/valrito/PostPairingData", new { ProductRecords = new[] { Record(1, firstCode, 5) } });

            // Reads the JSON kept on the first part's receiving line.
            string kept = (string)Scalar("SELECT e.StringValue FROM a_receiving_detail_ext e JOIN a_receiving_detail d ON d.ReceivingDetailId = e.ReceivingDetailId WHERE d.ReceivingId = @receiving AND d.ItemMasterId = @item", new { receiving, item = first.Item });
            // One record with 2 + 5 = 7, so the repeat was added to the known record and not
            // appended as a new one.
            Assert.Equal(7, (int)JObject.Parse(kept)["ProductRecords"].Single()["Quantity"]);
            // The second part's line has its own single ext row.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_receiving_detail_ext e JOIN a_receiving_detail d ON d.ReceivingDetailId = e.ReceivingDetailId WHERE d.ReceivingId = @receiving AND d.ItemMasterId = @item", new { receiving, item = second.Item }));
            // The receiving inserted as inactive is now active.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_receiving WHERE ReceivingId = @receiving AND IsActive = 1", new { receiving }));
        }

        /// <summary>
        /// Each route refuses a document that has no lines or an update type the route does not
        /// know. A create writes no receiving and an update keeps the existing one.
        /// </summary>
        [Theory]
        [InlineData("v2/valrito/Receiving/CreateReceivingOrderDoc", "Generate", "Update")]
        [InlineData("v2/valrito/Receiving/UpdateReceivingOrderDoc", "Generate", "Cancel")]
        [InlineData("v2/rennotra/Receiving/UpdateReceivingOrderDoc", "Generate", "Delete")]
        [InlineData("v2/pelvilix/Receiving/UpdateReceivingOrderDoc", "Generate", "Delete")]
        [InlineData("v1/Receiving/UpdateReceivingOrderDoc", "ADJ", "Update")]
        [InlineData("v1/bridenix/Receiving/UpdateReceivingOrderDoc", "ASN", "Update")]
        [InlineData("v1/jalnoto/Receiving/UpdateReceivingOrderDoc", "PO", "Delete")]
        [InlineData("v1/garvonia/Receiving/UpdateReceivingOrderDoc", "PO", "Delete")]
        public async Task Receiving_doc_without_lines_or_with_an_update_type_the_route_does_not_know_is_refused(string route, string docType, string updateType)
        {
            Grant("Receiving", "POST");
            string wh = Unique("WH"), orderNo = Unique("PO");
            long warehouseId = Warehouse(wh);
            // Update routes get an existing receiving of the doc type, so a refusal cannot come
            // from a missing order.
            bool update = route.EndsWith("UpdateReceivingOrderDoc");
            if (update)
                Insert("a_receiving", new { CompanyId, WarehouseId = warehouseId, ReceivingRefNo = orderNo, DocType = docType, IsActive = 1, CreatedBy = 1 });
            HttpClient client = await LoginAsync();

            // OrderDetails is sent as an explicit null.
            JObject answer = await CallAsync(client, HttpMethod.Post, "/api/" + route, new { OrderNo = orderNo, DocType = docType, UpdateType = updateType, Warehouse = new { Code = wh }, OrderDetails = (object[])null });

            Assert.False((bool)answer["success"], answer.ToString());
            // One receiving remains after an update and none exists after a create.
            Assert.Equal(update ? 1L : 0L, Count("SELECT COUNT(*) FROM a_receiving WHERE ReceivingRefNo = @orderNo", new { orderNo }));
        }
        /// <summary>
        /// A reservation without a customer goes to the DEFAULT customer, and a line in an unknown
        /// unit is skipped. The valid line keeps its line number 2 and gets a picking line.
        /// </summary>
        [Fact]
        public async Task Welvelia_reservation_without_a_customer_goes_to_the_default_customer_and_skips_a_line_in_an_unknown_unit()
        {
            Grant("PICKING", "INTEGRATION");
            // Makes the DEFAULT customer only if no active one exists, since the database is
            // shared.
            if (Scalar("SELECT CustomerId FROM a_customer WHERE Code = 'DEFAULT' AND IsActive = 1") == null)
                Insert("a_customer", new { CompanyId, CustomerGroupId = 1, Code = "DEFAULT", Description = "DEFAULT", IsActive = 1, CreatedBy = 1 });
            string sku = Unique("SKU"), refNo = Unique("WV");
            Sku(sku);
            HttpClient client = await LoginAsync();

            JObject created = await CallAsync(client, HttpMethod.Post, "/api/v1/Integration/Picking/CreateReservationOrdersWELVELIA", new
            {
                ReservationOrders = new[] { new { RefNo = refNo, IntegrationKey = new Random().Next(1, int.MaxValue), ShipRemark = "SO", DocType = "Auto", Entity = "HQ", Warehouse = "WH01",
                    ReservationDetails = new[] { new { IntegrationKey = 1, ItemMaster = sku, ItemUOM = "BOX", Quantity = 1, Source = "A", Destination = "B" }, new { IntegrationKey = 2, ItemMaster = sku, ItemUOM = "PCS", Quantity = 2, Source = "A", Destination = "B" } } } }
            });

            // The single order in `responseDetail` must succeed even with the skipped line.
            Assert.True((bool)created["responseDetail"].Single()["success"], created.ToString());
            Assert.Equal(1L, Count(@"SELECT COUNT(*) FROM a_order o JOIN a_customer c ON c.CustomerId = o.CustomerId JOIN a_order_detail d ON d.OrderId = o.OrderId
                JOIN a_picking_detail pd ON pd.OrderDetailId = d.OrderDetailId WHERE o.RefNo = @refNo AND c.Code = 'DEFAULT' AND d.LineNo = 2 AND d.Qty = 2 AND pd.Qty = 2", new { refNo }));
        }

        /// <summary>
        /// Loose disposal refreshes the summary of the bin the loose carton is taken from, not that
        /// of another bin of the loose type.
        /// </summary>
        [Fact]
        public async Task Aps_loose_disposal_refreshes_the_summary_of_the_bin_the_loose_carton_is_taken_from()
        {
            string looseType = Unique("LT"), adjustmentType = Unique("ADJ");
            long warehouseId = Warehouse(Unique("WH"));
            long zone = Insert("a_zone", new { WarehouseId = warehouseId, Code = Unique("Z"), IsActive = 1, CreatedBy = 1 });
            Insert("a_bin", new { ZoneId = zone, BinTypeId = Insert("a_bin_type", new { Code = "DISPOSAL", IsActive = 1, CreatedBy = 1 }), Code = Unique("DSP"), IsActive = 1, CreatedBy = 1, CompanyId });
            long looseTypeId = Insert("a_bin_type", new { Code = looseType, IsActive = 1, CreatedBy = 1 });
            // The empty bin is inserted first, so a lookup by bin type alone would come to it
            // before the carton's bin.
            Insert("a_bin", new { ZoneId = zone, BinTypeId = looseTypeId, Code = Unique("LSE"), IsActive = 1, CreatedBy = 1, CompanyId }); // a second, empty bin of the loose type
            long looseBin = Insert("a_bin", new { ZoneId = zone, BinTypeId = looseTypeId, Code = Unique("LSE"), IsActive = 1, CreatedBy = 1, CompanyId });
            Insert("a_adjustment_type", new { Code = adjustmentType, IsActive = 1, CreatedBy = 1 });
            var sku = Sku(Unique("SKU"));
            // Loose carton of 10 in the second bin.
            Insert("a_item_serial", new { Serial = Unique("LS"), ItemMasterId = sku.Item, ItemUomId = sku.Uom, BinId = looseBin, Qty = 10, ReservedFlag = 1, IsActive = 1, IsReceived = 1, CreatedBy = 1 });

            JObject disposed = await CallAsync(ApiKeyClient(), HttpMethod.Post, "/api/v2/aps/Adjustment/UpdateLooseDisposal", new
            {
                AdjustmentTypeCode = adjustmentType, Code = looseType, ItemMasterId = sku.Item, ItemUomId = sku.Uom, NewQty = 3, WarehouseId = warehouseId, Reason = "damaged"
            });

            Assert.True((bool)disposed["success"], disposed.ToString());
            // The carton's bin summary shows 10 − 3 = 7.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_bin_summary WHERE BinId = @looseBin AND ItemMasterId = @item AND Count = 7", new { looseBin, item = sku.Item }));
        }

        /// <summary>
        /// Quarantine conversion refuses more than the ecomm carton holds and leaves the carton
        /// unchanged. A conversion that fits records the original, new and adjusted quantities.
        /// </summary>
        [Fact]
        public async Task Aps_quarantine_conversion_refuses_more_than_the_ecomm_carton_holds_and_records_its_quantities()
        {
            long warehouseId = Warehouse(Unique("WH"));
            long zone = Insert("a_zone", new { WarehouseId = warehouseId, Code = Unique("Z"), IsActive = 1, CreatedBy = 1 });
            // Bins of type "ECOMM" and "VIRTUAL_QUARANTINE" in one zone.
            long ecommBin = Insert("a_bin", new { ZoneId = zone, BinTypeId = Insert("a_bin_type", new { Code = "ECOMM", IsActive = 1, CreatedBy = 1 }), Code = Unique("EC"), IsActive = 1, CreatedBy = 1, CompanyId });
            Insert("a_bin", new { ZoneId = zone, BinTypeId = Insert("a_bin_type", new { Code = "VIRTUAL_QUARANTINE", IsActive = 1, CreatedBy = 1 }), Code = Unique("VQ"), IsActive = 1, CreatedBy = 1, CompanyId });
            // The "QCON" adjustment type is made only if missing.
            if (Scalar("SELECT AdjustmentTypeId FROM a_adjustment_type WHERE Code = 'QCON'") == null)
                Insert("a_adjustment_type", new { Code = "QCON", IsActive = 1, CreatedBy = 1 });
            var sku = Sku(Unique("SKU"));
            // Ecomm carton of 10.
            long ecommId = Insert("a_item_serial", new { Serial = Unique("EC"), ItemMasterId = sku.Item, ItemUomId = sku.Uom, BinId = ecommBin, Qty = 10, ReservedFlag = 1, IsActive = 1, IsReceived = 1, CreatedBy = 1 });
            HttpClient client = ApiKeyClient();
            object Conversion(int qty) => new { ItemMasterId = sku.Item, ItemUomId = sku.Uom, NewQty = qty, WarehouseId = warehouseId };

            // 12 is more than the 10 held.
            JObject refused = await CallAsync(client, HttpMethod.Post, "/api/v2/aps/Conversion/UpdateQuarConversion", Conversion(12));
            Assert.False((bool)refused["success"], refused.ToString());
            // The carton still holds 10.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_item_serial WHERE ItemSerialId = @ecommId AND Qty = 10", new { ecommId }));

            JObject converted = await CallAsync(client, HttpMethod.Post, "/api/v2/aps/Conversion/UpdateQuarConversion", Conversion(3));
            Assert.True((bool)converted["success"], converted.ToString());
            // 3 converted: OriginalQty 10, NewQty 10 − 3 = 7, QtyToAdjust 3.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_adjustment_serial WHERE ItemSerialId = @ecommId AND OriginalQty = 10 AND NewQty = 7 AND QtyToAdjust = 3", new { ecommId }));
        }

        /// <summary>
        /// Decommissioning a serial issues it on a new order. That order's picking and delivery
        /// order both lead back to the serial.
        /// </summary>
        [Fact]
        public async Task Valrito_decom_serials_issues_the_serial_on_an_order_whose_picking_and_delivery_order_carry_its_id()
        {
            Grant("KanbanLending", "Transfer");
            // Adds the SalesOrderNumberFormat parameter for the company only if missing.
            if (Scalar("SELECT SystemParameterId FROM a_system_parameter WHERE CompanyId = @CompanyId AND Name = 'SalesOrderNumberFormat'", new { CompanyId }) == null)
                Insert("a_system_parameter", new { CompanyId, Name = "SalesOrderNumberFormat", Type = 2, StringValue = "yyMMcccc" });
            long warehouseId = Warehouse(Unique("WH"));
            long serial = Serial(Unique("SN"), Sku(Unique("SKU")), Bin(Unique("BIN"), warehouseId));

            JObject answer = await CallAsync(await LoginAsync(), HttpMethod.Post, "/api/v2/valrito/Picking/DecomSerials", new { Warehouse = new { WarehouseId = warehouseId }, ItemSerialList = new[] { new { ItemSerialId = serial } } });

            Assert.True((bool)answer["success"], answer.ToString());
            // One row links the serial's picking serial to a picking in the warehouse, and through
            // a delivery order serial to a delivery order of the same order.
            Assert.Equal(1L, Count(@"SELECT COUNT(*) FROM a_picking_serial ps JOIN a_picking_detail pd ON pd.PickingDetailId = ps.PickingDetailId JOIN a_picking p ON p.PickingId = pd.PickingId
                JOIN a_delivery_order_serial ds ON ds.PickingSerialId = ps.PickingSerialId JOIN a_delivery_order_detail dd ON dd.DeliveryOrderDetailId = ds.DeliveryOrderDetailId
                JOIN a_delivery_order d ON d.DeliveryOrderId = dd.DeliveryOrderId JOIN a_order o ON o.OrderId = p.OrderId AND o.OrderId = d.OrderId
                WHERE ps.ItemSerialId = @serial AND p.WarehouseId = @warehouseId", new { serial, warehouseId }));
        }

        /// <summary>
        /// Post issuance looks up the ERP customer by the code of the warehouse's customer and
        /// stores the ERP id on that customer.
        /// </summary>
        [Fact]
        public async Task Valrito_post_issuance_finds_the_erp_customer_by_the_code_of_the_warehouses_customer()
        {
            // Random ERP key, so this run's result cannot match a value left by another run.
            long customerKey = new Random().Next(1000000, int.MaxValue);
            string code = Unique("WH");
            long warehouseId = Warehouse(code);
            // The warehouse gets the key as its IntegrationKey.
            Scalar("UPDATE a_warehouse SET IntegrationKey = @customerKey WHERE WarehouseId = @warehouseId", new { customerKey, warehouseId });
            // Customer with the same code as the warehouse and no IntegrationKey yet.
            long customerId = Insert("a_customer", new { CompanyId, Code = code, Description = "Store " + code, IsActive = 1, CreatedBy = 1 });
            var sku = Sku(Unique("SKU"));
            long serial = Serial(Unique("SN"), sku, Bin(Unique("BIN"), warehouseId));
            long pickingSerial = PickingFor(warehouseId, sku, serial, picked: true).PickingSerial;
            // The picking serial is issued, and the serial and item get the key, so the issuance
            // qualifies for posting.
            Scalar(@"UPDATE a_item_serial s JOIN a_item_master m ON m.ItemMasterId = s.ItemMasterId JOIN a_picking_serial p ON p.ItemSerialId = s.ItemSerialId
                SET s.IntegrationKey = @customerKey, m.IntegrationKey = @customerKey, p.IsIssued = 1 WHERE p.PickingSerialId = @pickingSerial", new { customerKey, pickingSerial });
            HttpClient client = await LoginAsync();
            // Fake ERP server. Login answers a session header, calls other than Customers answer
            // an empty list, and Customers answers the key only when the request names the quoted
            // warehouse code (otherwise 1).
            using var monitor = new Recorder(call =>
            {
                if (call.Target.Split('?')[0].EndsWith("/login"))
                    return (200, "{}", "X-Monitor-SessionId: test-session\r\n");
                if (!call.Target.Split('?')[0].EndsWith("/Customers"))
                    return (200, "[]", "");
                return (200, "[{\"Id\":" + (call.Target.Contains("'" + code + "'") ? customerKey : 1) + "}]", "");
            });
            // The ERP port is a static setting, so its value is saved before it is changed.
            string port = Cyrivel.Core.V1.Logics.Integration.VALRITO.MonitorErpApi.Port;
            // Points the ERP client at the fake server.
            Cyrivel.Core.V1.Logics.Integration.VALRITO.MonitorErpApi.Port = monitor.Port.ToString();
            try
            {
                // Triggers the issuance post.
                await CallAsync(client, HttpMethod.Get, "/api/valrito/PostIssuance");

                // The customer now holds the key, so the lookup used the warehouse's code.
                Assert.Equal(customerKey, Convert.ToInt64(Scalar("SELECT IntegrationKey FROM a_customer WHERE CustomerId = @customerId", new { customerId })));
            }
            finally
            {
                // Restores the static port for other tests.
                Cyrivel.Core.V1.Logics.Integration.VALRITO.MonitorErpApi.Port = port;
            }
        }

        [Fact]
        public async Task Aps_erp_caller_posts_with_its_own_companys_settings_when_a_caller_of_another_company_is_made_after_it()
        {
            Factory.CreateClient(); // the started program sets the HTTP client factory the caller takes
            // Two fake ERP servers with different session ids.
            using var erpA = new Recorder(call => (200, call.Target == "/Login" ? "{\"Data\":[{\"fSessionId\":\"session-a\"}]}" : "{\"Result\":1}", ""));
            using var erpB = new Recorder(call => (200, call.Target == "/Login" ? "{\"Data\":[{\"fSessionId\":\"session-b\"}]}" : "{\"Result\":1}", ""));
            // Two other companies, each with auth and receipt endpoints on its own server.
            long companyA = OtherCompany().Company, companyB = OtherCompany().Company;
            foreach (var (company, erp) in new[] { (companyA, erpA), (companyB, erpB) })
            {
                Insert("a_system_layout", new { CompanyId = company, Name = "ErpAuthEndpoint", StringValue = erp.Url + "/Login" });
                Insert("a_system_layout", new { CompanyId = company, Name = "ErpReceivingEndpoint", StringValue = erp.Url + "/Receipts" });
            }

            // Caller for company A, made first.
            var callerA = new Cyrivel.Core.V1.Logics.Integration.APS.ApsErpCaller((int)companyA, 1);
            // Caller for company B, made after A and never used.
            new Cyrivel.Core.V1.Logics.Integration.APS.ApsErpCaller((int)companyB, 1);
            // Posts a receipt through A's caller.
            var posted = await callerA.PostReceiving((int)companyA, 1, new { DocNo = Unique("RCV") });

            Assert.True(posted.success, posted.message);
            // A's server got the receipt call with session-a in its header.
            Assert.Contains(erpA.Calls, c => c.Target == "/Receipts" && c.Headers["fSessionId"] == "session-a");
            // B's server got no calls.
            Assert.Empty(erpB.Calls);
            // The session is stored under company A.
            Assert.Equal("session-a", Scalar("SELECT StringValue FROM a_system_parameter WHERE CompanyId = @companyA AND Name = 'ApsErpSessionId'", new { companyA }));
        }

        /// <summary>
        /// Ten tag registrations in a row, each with an expired ERP session, each post their
        /// receipt and transfer exactly once. No failure is logged.
        /// </summary>
        [Fact]
        public async Task Aps_tag_registrations_one_after_another_each_post_their_receipt_and_transfer_once_when_the_erp_session_is_renewed()
        {
            Grant("Receiving", "POST");
            // One fake ERP server with auth, receipt and transfer endpoints.
            using var erp = new Recorder(call => (200, call.Target == "/Login" ? "{\"Data\":[{\"fSessionId\":\"session\"}]}" : "{\"Result\":1}", ""));
            var other = OtherCompany();
            string user = Unique("U");
            // User of the other company, signed in below, so registrations use that company's
            // settings.
            Insert("a_user", new { EntityId = other.Entity, WarehouseId = other.Warehouse, UserGroupId, Username = user, Password = Scalar("SELECT Password FROM a_user WHERE UserId = 1"), IsActive = 1, CreatedBy = 1 });
            Insert("a_bin", new { ZoneId = Insert("a_zone", new { WarehouseId = other.Warehouse, Code = Unique("Z"), IsActive = 1, CreatedBy = 1 }), BinTypeId = 1, Code = Unique("PAS"), IsActive = 1, CreatedBy = 1, CompanyId = other.Company, IsPutawayStaging = 1 });
            long printer = Insert("a_printer", new { CompanyId = other.Company, Code = Unique("PR"), IsActive = 1, CreatedBy = 1 });
            foreach (var (name, path) in new[] { ("ErpAuthEndpoint", "/Login"), ("ErpReceivingEndpoint", "/Receipts"), ("ErpRCVTransferEndpoint", "/Transfers") })
                Insert("a_system_layout", new { CompanyId = other.Company, Name = name, StringValue = erp.Url + path, BitValue = 1 });
            HttpClient client = await LoginAsync(user);

            // Each turn first backdates the stored session, so every registration has to log in
            // again.
            for (int i = 0; i < 10; i++)
            {
                // the stored ERP session has run out, as it has between registrations more than 15 minutes apart
                Scalar("UPDATE a_system_parameter SET DateTimeValue = UTC_TIMESTAMP() - INTERVAL 1 HOUR WHERE CompanyId = @Company AND Name = 'ApsErpSessionId'", new { other.Company });
                // Auto-received registration of 2 serials.
                JObject registered = await CallAsync(client, HttpMethod.Post, "/api/v2/aps/Receiving/UpdateTagRegister", new
                {
                    IsAutoReceived = true, ItemMasterId = other.Sku.Item, ItemUomId = other.Sku.Uom, PrinterId = printer, SerialCount = 2, WarehouseId = other.Warehouse
                });
                Assert.True((bool)registered["success"], registered.ToString());
            }

            // 10 registrations × (receipt + transfer) = 20 non-login calls. The failure text lists
            // the targets.
            Assert.True(await EventuallyAsync(() => erp.Calls.Count(c => c.Target != "/Login") == 20), string.Join(", ", erp.Calls.Select(c => c.Target)));
            // No log row for these operations fails to end in "successful".
            Assert.Equal(0L, Count("SELECT COUNT(*) FROM a_system_log WHERE CompanyId = @Company AND Operation IN ('UpdateTagRegister', 'PostReceiving', 'PostRCVTransfer') AND Description NOT LIKE '%successful'", new { other.Company }));
        }
    }
}
