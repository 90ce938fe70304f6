/*
 * Exercises the PRILENOR HTTP routes end to end against a real database. Each test seeds rows
 * through the JobTest helpers and raw SQL, calls one route, and then reads tables back to check
 * what the route wrote. Calls the integration makes in use ApiKeyClient, while user-side calls
 * first Grant a controller/action pair and then use LoginAsync. The helpers return ids (warehouse,
 * bin, SKU item and UOM, serial, order, picking, delivery order) that later inserts and assertions
 * join on, so setup inside a test runs in a fixed order. Several refusal cases also query the
 * tables afterwards to prove that a failed request left nothing behind.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Cyrivel.Tests
{
    /// <summary>PRILENOR jobs: the Petabytes integration calling in, and the middleware putaway.</summary>
    [Collection("Cyrivel")]
    public class PrilenorTests : JobTest
    {
        /// <summary>
        /// xUnit creates the CyrivelFactory fixture for the "Cyrivel" collection and injects it
        /// here, and the constructor hands it to JobTest. Tests in the same xUnit collection do not
        /// run in parallel with each other, so one test's writes never interleave with another's.
        /// </summary>
        public PrilenorTests(CyrivelFactory factory) : base(factory)
        {
        }

        /// <summary>
        /// Replace is called without a login or Grant. The test expects the EPC to be written onto
        /// the serial named in the body, and a second call that names a serial which was never
        /// created to answer success false.
        /// </summary>
        [Fact]
        public async Task Replace_gives_the_serial_its_new_epc_and_refuses_an_unknown_serial()
        {
            string serial = Unique("SN"), epc = Unique("EPC");
            long serialId = Serial(serial, Sku(Unique("SKU")), Bin(Unique("BIN")));
            HttpClient client = ApiKeyClient();

            JObject replaced = await CallAsync(client, HttpMethod.Post, "/api/v1/PRILENOR/Replace/Replace", new { Serial = serial, EPC = epc });
            Assert.True((bool)replaced["success"], replaced.ToString());
            // The EPC is read back from a_item_serial by the id the Serial helper returned, so the
            // check does not depend on anything in the response body.
            Assert.Equal(epc, Scalar("SELECT EncodedEPC FROM a_item_serial WHERE ItemSerialId = @serialId", new { serialId }));

            // The same EPC is sent again, so the only difference from the first call is the
            // serial, which was never inserted.
            JObject unknown = await CallAsync(client, HttpMethod.Post, "/api/v1/PRILENOR/Replace/Replace", new { Serial = Unique("SN"), EPC = epc });
            Assert.False((bool)unknown["success"]);
        }

        /// <summary>
        /// Trip status updates are keyed by order RefNo and TripID. The test checks that an
        /// unrecognised status fails without writing anything, and that a recognised one is stored
        /// on the picking serial.
        /// </summary>
        [Fact]
        public async Task Serial_status_from_the_trip_marks_the_delivery_order_serial_and_an_unknown_status_rolls_back()
        {
            string wh = Unique("WH"), serial = Unique("SN");
            long warehouseId = Warehouse(wh);
            var sku = Sku(Unique("SKU"));
            // The serial starts in a bin created with issuance: true. PickingFor(picked: true) and
            // DeliveryOrderFor then chain an order, a picking, a picking serial and a delivery
            // order to it, which is the state the status route is called against.
            long serialId = Serial(serial, sku, Bin(Unique("STG"), warehouseId, issuance: true));
            var (orderId, _, _, pickingSerialId) = PickingFor(warehouseId, sku, serialId, picked: true);
            DeliveryOrderFor(Unique("DO"), orderId, sku, serialId, pickingSerialId);
            // IntegrationKey is set to 77 so that it matches the TripID 77 sent alongside the
            // order's RefNo in both calls below.
            Scalar("UPDATE a_order SET IntegrationKey = 77 WHERE OrderId = @orderId", new { orderId });
            string refNo = (string)Scalar("SELECT RefNo FROM a_order WHERE OrderId = @orderId", new { orderId });
            HttpClient client = ApiKeyClient();

            // "Lost" is refused. The NULL Container read afterwards shows that no part of the
            // refused request was kept.
            JObject bad = await CallAsync(client, HttpMethod.Post, "/api/v1/PRILENOR/Outbound/Serial", new
            {
                Orders = new[] { new { RefNo = refNo, TripID = 77, Details = new[] { new { Serial = serial, Status = "Lost" } } } }
            });
            Assert.False((bool)bad["success"]);
            Assert.Null(Scalar("SELECT Container FROM a_picking_serial WHERE PickingSerialId = @pickingSerialId", new { pickingSerialId }));

            JObject delivered = await CallAsync(client, HttpMethod.Post, "/api/v1/PRILENOR/Outbound/Serial", new
            {
                Orders = new[] { new { RefNo = refNo, TripID = 77, Details = new[] { new { Serial = serial, Status = "Delivered" } } } }
            });
            Assert.True((bool)delivered["success"], delivered.ToString());
            // The Status text itself lands in a_picking_serial.Container. The same column reads
            // 'Active' after a delivery order is issued and 'Returned (Damaged)' after a sales
            // return, in later tests of this class.
            Assert.Equal("Delivered", Scalar("SELECT Container FROM a_picking_serial WHERE PickingSerialId = @pickingSerialId", new { pickingSerialId }));
        }

        /// <summary>
        /// Putaway runs as a logged-in user holding ("Putaway", "Update"). The serial starts in the
        /// warehouse's receiving bin, and the target is an ordinary bin of that same warehouse.
        /// </summary>
        [Fact]
        public async Task Putaway_moves_the_received_serial_to_the_bin_and_refuses_an_unknown_bin()
        {
            Grant("Putaway", "Update");
            string wh = Unique("WH"), serial = Unique("SN"), target = Unique("BIN");
            long warehouseId = Warehouse(wh);
            long targetBin = Bin(target, warehouseId);
            long serialId = Serial(serial, Sku(Unique("SKU")), Bin(Unique("RCV"), warehouseId, receiving: true));
            HttpClient client = await LoginAsync();

            // A BinCode that matches no bin must be refused. The test checks only the success flag
            // here, not the serial's bin.
            JObject elsewhere = await CallAsync(client, HttpMethod.Put, "/api/v1/PRILENOR/Putaway/Putaway/UpdateSerialBin", new
            {
                Warehouse = new { Code = wh }, BinCode = Unique("NOBIN"), ItemSerialList = new[] { new { SerialNo = serial } }
            });
            Assert.False((bool)elsewhere["success"]);

            JObject moved = await CallAsync(client, HttpMethod.Put, "/api/v1/PRILENOR/Putaway/Putaway/UpdateSerialBin", new
            {
                Warehouse = new { Code = wh }, BinCode = target, ItemSerialList = new[] { new { SerialNo = serial } }
            });
            // Assert.NotEqual(false, ...) passes when success is true or absent. Only an explicit
            // false fails this check.
            Assert.NotEqual(false, (bool?)moved["success"]);
            // Count returns one scalar as a long, so here it reads the serial's BinId for
            // comparison with the target bin's id.
            Assert.Equal(targetBin, Count("SELECT BinId FROM a_item_serial WHERE ItemSerialId = @serialId", new { serialId }));
        }

        /// <summary>
        /// A single receiving line of Qty 4 is received as four cartons. Two of the cartons sit on
        /// an inner pallet, and that inner pallet sits on the outer pallet. Only the outer pallet
        /// is sent, and the putaway must still count all four cartons.
        /// </summary>
        [Fact]
        public async Task Putaway_of_a_pallet_holding_a_nested_pallet_counts_every_carton_on_their_shared_receiving_line()
        {
            Grant("Putaway", "Update");
            string wh = Unique("WH"), target = Unique("BIN"), pallet = Unique("PL");
            long warehouseId = Warehouse(wh);
            Bin(target, warehouseId);
            long staging = Bin(Unique("RCV"), warehouseId, receiving: true);
            var sku = Sku(Unique("SKU"));
            // The receiving header and its one detail line are inserted directly. The line's Qty
            // and ReceivedQty are both 4, which is the number the putaway count must reach.
            long receiving = Insert("a_receiving", new { CompanyId, WarehouseId = warehouseId, ReceivingRefNo = Unique("PO"), DocType = "Generate", IsActive = 1, IsReceived = 1, CreatedBy = 1 });
            long line = Insert("a_receiving_detail", new { ReceivingId = receiving, LineNo = 1, ItemMasterId = sku.Item, ItemUomId = sku.Uom, Qty = 4, ReceivedQty = 4, IsActive = 1, CreatedBy = 1 });
            // All six serials start in the same receiving-staging bin: the outer pallet, two loose
            // cartons, the inner pallet and its two cartons.
            long palletId = Serial(pallet, sku, staging), first = Serial(Unique("SN"), sku, staging), inner = Serial(Unique("PL"), sku, staging), last = Serial(Unique("SN"), sku, staging);
            long nested1 = Serial(Unique("SN"), sku, staging), nested2 = Serial(Unique("SN"), sku, staging);
            // MySQL's IF gives the outer pallet 3 packages (first, inner, last) and the inner
            // pallet 2 packages (nested1, nested2). Both rows are flagged IsPallet.
            Scalar("UPDATE a_item_serial SET IsPallet = 1, Packages = IF(ItemSerialId = @palletId, 3, 2) WHERE ItemSerialId IN (@palletId, @inner)", new { palletId, inner });
            Scalar("UPDATE a_item_serial SET ParentSerialId = @palletId WHERE ItemSerialId IN (@first, @inner, @last)", new { palletId, first, inner, last });
            Scalar("UPDATE a_item_serial SET ParentSerialId = @inner WHERE ItemSerialId IN (@nested1, @nested2)", new { inner, nested1, nested2 });
            // Only the four cartons get a_receiving_serial rows, all on the one line, and neither
            // pallet gets one. To reach 4, the putaway has to walk ParentSerialId down two levels:
            // first + last + nested1 + nested2.
            foreach (long carton in new[] { first, last, nested1, nested2 })
                Insert("a_receiving_serial", new { ReceivingDetailId = line, ReceivingId = receiving, ItemSerialId = carton, Qty = 1, IsActive = 1, IsReceived = 1, CreatedBy = 1 });
            HttpClient client = await LoginAsync();

            // The body names only the outer pallet, with OrderId carrying the receiving id.
            JObject moved = await CallAsync(client, HttpMethod.Put, "/api/v1/PRILENOR/Putaway/Putaway/UpdateSerialBin", new
            {
                Warehouse = new { Code = wh }, BinCode = target, ItemSerialList = new[] { new { SerialNo = pallet, OrderId = receiving } }
            });

            Assert.True((bool)moved["success"], moved.ToString());
            // One row must satisfy the line id, PutawayQty = 4 and the header's IsPutaway = 1
            // together, so a partial count of 2 or 3 fails it.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_receiving_detail d JOIN a_receiving r ON r.ReceivingId = d.ReceivingId WHERE d.ReceivingDetailId = @line AND d.PutawayQty = 4 AND r.IsPutaway = 1", new { line }));
        }

        /// <summary>
        /// The same pallet-and-loose-cartons putaway is run through two routes, each with the
        /// controller/action pair granted before login. Both routes must give the same result.
        /// </summary>
        [Theory]
        [InlineData("/api/v1/PRILENOR/Putaway/Putaway/UpdateSerialBin", "Putaway", "Update")]
        [InlineData("/api/v1/PRILENOR/Data/PrilenorUpdateSerialBin", "Receiving", "SendSerializedPutaway")]
        public async Task Putaway_of_a_serial_a_pallet_and_a_serial_counts_all_four_cartons_on_their_shared_receiving_line(string route, string controller, string action)
        {
            Grant(controller, action);
            string wh = Unique("WH"), target = Unique("BIN"), pallet = Unique("PL"), first = Unique("SN"), last = Unique("SN");
            long warehouseId = Warehouse(wh);
            Bin(target, warehouseId);
            long staging = Bin(Unique("RCV"), warehouseId, receiving: true);
            var sku = Sku(Unique("SKU"));
            long receiving = Insert("a_receiving", new { CompanyId, WarehouseId = warehouseId, ReceivingRefNo = Unique("PO"), DocType = "Generate", IsActive = 1, IsReceived = 1, CreatedBy = 1 });
            long line = Insert("a_receiving_detail", new { ReceivingId = receiving, LineNo = 1, ItemMasterId = sku.Item, ItemUomId = sku.Uom, Qty = 4, ReceivedQty = 4, IsActive = 1, CreatedBy = 1 });
            // The pallet holds child1 and child2 through ParentSerialId, with Packages set to 2 to
            // match.
            long palletId = Serial(pallet, sku, staging), child1 = Serial(Unique("SN"), sku, staging), child2 = Serial(Unique("SN"), sku, staging);
            Scalar("UPDATE a_item_serial SET IsPallet = 1, Packages = 2 WHERE ItemSerialId = @palletId", new { palletId });
            Scalar("UPDATE a_item_serial SET ParentSerialId = @palletId WHERE ItemSerialId IN (@child1, @child2)", new { palletId, child1, child2 });
            // The loose first and last serials are created inside the array. All four cartons get
            // a_receiving_serial rows on the one line, and the pallet gets none.
            foreach (long carton in new[] { Serial(first, sku, staging), child1, child2, Serial(last, sku, staging) })
                Insert("a_receiving_serial", new { ReceivingDetailId = line, ReceivingId = receiving, ItemSerialId = carton, Qty = 1, IsActive = 1, IsReceived = 1, CreatedBy = 1 });
            HttpClient client = await LoginAsync();

            JObject moved = await CallAsync(client, HttpMethod.Put, route, new
            {
                Warehouse = new { Code = wh }, BinCode = target, ItemSerialList = new[] { new { SerialNo = first, OrderId = receiving }, new { SerialNo = pallet, OrderId = receiving }, new { SerialNo = last, OrderId = receiving } }
            });

            Assert.True((bool)moved["success"], moved.ToString());
            // PutawayQty is read as a decimal, hence 4m. The header's IsPutaway is checked in a
            // separate query.
            Assert.Equal(4m, (decimal)Scalar("SELECT d.PutawayQty FROM a_receiving_detail d WHERE d.ReceivingDetailId = @line", new { line }));
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_receiving WHERE ReceivingId = @receiving AND IsPutaway = 1", new { receiving }));
        }

        /// <summary>
        /// Ground putaway names only a pallet and its attached carton, with no bin. Both serials
        /// are expected to end up on the rack bin of the warehouse the pallet is already in.
        /// </summary>
        [Fact]
        public async Task Ground_putaway_moves_the_pallet_and_its_cartons_to_a_rack_bin_of_the_pallet_warehouse_keeping_their_other_columns()
        {
            // A rack bin in a different warehouse is created first. Landing on just any IsRack bin
            // would therefore not satisfy the assertion; the one in the pallet's own warehouse is
            // required.
            long otherRack = Bin(Unique("RACK"), Warehouse(Unique("WH")));
            long warehouseId = Warehouse(Unique("WH"));
            long rack = Bin(Unique("RACK"), warehouseId);
            Scalar("UPDATE a_bin SET IsRack = 1 WHERE BinId IN (@otherRack, @rack)", new { otherRack, rack });
            long staging = Bin(Unique("BIN"), warehouseId);
            var sku = Sku(Unique("SKU"));
            string pallet = Unique("PL"), carton = Unique("CTN");
            // Both serials start in a bin of the pallet's warehouse that is not flagged IsRack.
            Serial(pallet, sku, staging);
            Serial(carton, sku, staging);

            JObject moved = await CallAsync(await LoginAsync(), HttpMethod.Post, "/api/v1/prilenor/middleware/Putaway/UpdateBinGroundPutaway", new
            {
                PalletSerial = pallet, AttachedItems = new[] { new { PalletSerial = pallet, Serial = carton } }
            });

            Assert.True((bool)moved["success"], moved.ToString());
            // Count 2 requires both rows at the rack bin and still carrying the SKU's item, Qty 1
            // and IsReceived 1, plus a non-null UpdatedDate. That shows the move touched BinId
            // without resetting those other columns.
            Assert.Equal(2L, Count("SELECT COUNT(*) FROM a_item_serial WHERE Serial IN (@pallet, @carton) AND BinId = @rack AND ItemMasterId = @item AND Qty = 1 AND IsReceived = 1 AND UpdatedDate IS NOT NULL",
                new { pallet, carton, rack, item = sku.Item }));
        }

        /// <summary>
        /// The item master batch is all-or-nothing. The first call holds one complete item and one
        /// item with no Description, and it must leave no row behind, not even the valid item or
        /// the brand it would have created.
        /// </summary>
        [Fact]
        public async Task Item_master_creates_brand_group_item_and_uom_and_one_bad_item_rolls_back_the_batch()
        {
            string code = Unique("PI"), brand = Unique("BR"), group = Unique("GR"), other = Unique("PI");
            HttpClient client = ApiKeyClient();

            JObject bad = await CallAsync(client, HttpMethod.Post, "/api/v1/PRILENOR/MasterData/ItemMaster", new
            {
                ItemMasters = new object[] { new { Code = other, Description = other, ItemBrand = brand, ItemGroup = group, ItemUOM = "PCS" }, new { Code = code, ItemBrand = brand, ItemGroup = group, ItemUOM = "PCS" } }
            });
            Assert.False((bool)bad["success"]);
            // The two counts are added together, so either a stray item or a stray brand makes the
            // total non-zero.
            Assert.Equal(0L, Count("SELECT COUNT(*) FROM a_item_master WHERE Code = @other", new { other }) + Count("SELECT COUNT(*) FROM a_item_brand WHERE Code = @brand", new { brand }));

            // Sending UOM "CTN" with Multiplier 6 and IsBased false is expected to produce an
            // a_item_uom row with Code 'CTN', Multiplier 6 and IsBase 0. That row must be joined
            // to the item and to newly created brand and group rows with the sent codes.
            JObject created = await CallAsync(client, HttpMethod.Post, "/api/v1/PRILENOR/MasterData/ItemMaster", new
            {
                ItemMasters = new[] { new { Code = code, Description = "desc", ItemBrand = brand, ItemGroup = group, ItemUOM = "CTN", Multiplier = 6, IsBased = false } }
            });
            Assert.True((bool)created["success"], created.ToString());
            Assert.Equal(1L, Count(@"SELECT COUNT(*) FROM a_item_master m JOIN a_item_brand b ON b.ItemBrandId = m.ItemBrandId JOIN a_item_group g ON g.ItemGroupId = m.ItemGroupId
                JOIN a_item_uom u ON u.ItemMasterId = m.ItemMasterId WHERE m.Code = @code AND m.Description = 'desc' AND b.Code = @brand AND g.Code = @group AND u.Code = 'CTN' AND u.Multiplier = 6 AND u.IsBase = 0",
                new { code, brand, group }));
        }

        /// <summary>
        /// Issuing a delivery order for a picked order is keyed by RefNo and TripID. A repeat of
        /// the same body must be refused and must not add a second delivery order.
        /// </summary>
        [Fact]
        public async Task Delivery_order_from_the_trip_issues_a_numbered_do_for_the_picked_order_once()
        {
            // The prefix and suffix parameters are inserted only when the company has no row of
            // that name, so values already present are kept. With "DO" and "yyMMCCCC" the pieces
            // are 2 + 8 characters, matching the LIKE 'DO%' and LENGTH = 10 checks below.
            foreach (var (name, value) in new[] { ("DELIVERY_PREFIX_REF_NO", "DO"), ("DELIVERY_SUFFIX_REF_NO", "yyMMCCCC") })
                if (Scalar("SELECT SystemParameterId FROM a_system_parameter WHERE CompanyId = @CompanyId AND Name = @name", new { CompanyId, name }) == null)
                    Insert("a_system_parameter", new { CompanyId, Name = name, Type = 1, StringValue = value });
            string wh = Unique("WH");
            long warehouseId = Warehouse(wh);
            var sku = Sku(Unique("SKU"));
            long serialId = Serial(Unique("SN"), sku, Bin(Unique("STG"), warehouseId, issuance: true));
            var (orderId, pickingId, _, pickingSerialId) = PickingFor(warehouseId, sku, serialId, picked: true);
            // IntegrationKey 55 matches TripID 55 in the body, just as 77 does in the trip status
            // test.
            Scalar("UPDATE a_order SET IntegrationKey = 55 WHERE OrderId = @orderId", new { orderId });
            var body = new { Orders = new[] { new { RefNo = (string)Scalar("SELECT RefNo FROM a_order WHERE OrderId = @orderId", new { orderId }), TripID = 55, EntityCode = "E", WarehouseCode = wh, Transporter = "LORRY" } } };
            HttpClient client = ApiKeyClient();

            JObject created = await CallAsync(client, HttpMethod.Post, "/api/v1/PRILENOR/Outbound/DeliveryOrder", body);
            Assert.True((bool)created["success"], created.ToString());
            // Exactly one chain of delivery order, detail and serial must exist. It must point at
            // this order, this SKU's item and the picking serial PickingFor created.
            Assert.Equal(1L, Count(@"SELECT COUNT(*) FROM a_delivery_order o JOIN a_delivery_order_detail d ON d.DeliveryOrderId = o.DeliveryOrderId
                JOIN a_delivery_order_serial s ON s.DeliveryOrderDetailId = d.DeliveryOrderDetailId
                WHERE o.OrderId = @orderId AND o.DeliveryRefNo LIKE 'DO%' AND LENGTH(o.DeliveryRefNo) = 10 AND d.ItemMasterId = @item AND s.PickingSerialId = @pickingSerialId", new { orderId, item = sku.Item, pickingSerialId }));
            // The issue also updates the picking. Both the header and the picking serial get
            // IsIssuedDO = 1, the body's Transporter is stored on a_picking, and Container becomes
            // 'Active'.
            Assert.Equal(1L, Count(@"SELECT COUNT(*) FROM a_picking p JOIN a_picking_serial s ON s.PickingSerialId = @pickingSerialId
                WHERE p.PickingId = @pickingId AND p.IsIssuedDO = 1 AND p.Transporter = 'LORRY' AND s.IsIssuedDO = 1 AND s.Container = 'Active'", new { pickingId, pickingSerialId }));

            JObject again = await CallAsync(client, HttpMethod.Post, "/api/v1/PRILENOR/Outbound/DeliveryOrder", body);
            Assert.False((bool)again["success"]);
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_delivery_order WHERE OrderId = @orderId", new { orderId }));
        }

        /// <summary>
        /// A scan of carton serials returns their pallet only when every child of that pallet is in
        /// the list. A scan that covers some children is refused.
        /// </summary>
        [Fact]
        public async Task Scanned_serials_bring_their_pallet_when_all_its_children_are_there_and_are_refused_when_some_are_missing()
        {
            Grant("Data", "None");
            string wh = Unique("WH"), first = Unique("SN"), second = Unique("SN");
            long warehouseId = Warehouse(wh);
            long bin = Bin(Unique("BIN"), warehouseId);
            var sku = Sku(Unique("SKU"));
            // This pallet has Qty 2 and two children of Qty 1. Every row sits in the same bin of
            // the warehouse named in the request.
            long pallet = Insert("a_item_serial", new { Serial = Unique("PL"), EncodedEPC = Unique("PL"), ItemMasterId = sku.Item, ItemUomId = sku.Uom, BinId = bin, Qty = 2, IsPallet = 1, IsActive = 1, IsReceived = 1, CreatedBy = 1 });
            foreach (string child in new[] { first, second })
                Insert("a_item_serial", new { Serial = child, EncodedEPC = child, ItemMasterId = sku.Item, ItemUomId = sku.Uom, BinId = bin, Qty = 1, ParentSerialId = pallet, IsActive = 1, IsReceived = 1, CreatedBy = 1 });
            HttpClient client = await LoginAsync();

            // Only one of the two children is sent, so the pallet is incomplete and the call
            // fails.
            JObject partial = await CallAsync(client, HttpMethod.Put, "/api/v1/PRILENOR/Data/AddPalletSerials", new { Warehouse = new { Code = wh }, SerialList = new[] { new { SerialNo = first } } });
            Assert.False((bool)partial["success"]);

            JObject whole = await CallAsync(client, HttpMethod.Put, "/api/v1/PRILENOR/Data/AddPalletSerials", new { Warehouse = new { Code = wh }, SerialList = new[] { new { SerialNo = first }, new { SerialNo = second } } });
            Assert.True((bool)whole["success"], whole.ToString());
            var listed = (JArray)whole["serialNos"];
            // Three entries are returned: the pallet, listed first and flagged isPallet, followed
            // by its two children.
            Assert.Equal(3, listed.Count);
            Assert.Equal(pallet, (long)listed[0]["itemSerialId"]);
            Assert.True((bool)listed[0]["isPallet"]);

            // A pallet of two cartons of 3 pieces each is whole when both cartons are scanned.
            string third = Unique("SN"), fourth = Unique("SN");
            // The pallet's Qty 6 equals 2 cartons × 3 pieces, and Packages 2 is the carton count.
            // This pallet row is inserted with no ItemMasterId or ItemUomId, unlike its children.
            long boxes = Insert("a_item_serial", new { Serial = Unique("PL"), EncodedEPC = Unique("PL"), BinId = bin, Qty = 6, Packages = 2, IsPallet = 1, IsActive = 1, IsReceived = 1, CreatedBy = 1 });
            foreach (string child in new[] { third, fourth })
                Insert("a_item_serial", new { Serial = child, EncodedEPC = child, ItemMasterId = sku.Item, ItemUomId = sku.Uom, BinId = bin, Qty = 3, ParentSerialId = boxes, IsActive = 1, IsReceived = 1, CreatedBy = 1 });
            JObject cartons = await CallAsync(client, HttpMethod.Put, "/api/v1/PRILENOR/Data/AddPalletSerials", new { Warehouse = new { Code = wh }, SerialList = new[] { new { SerialNo = third }, new { SerialNo = fourth } } });
            Assert.True((bool)cartons["success"], cartons.ToString());
            // Both cartons are scanned, so the pallet is complete and comes back first in
            // serialNos.
            Assert.Equal(boxes, (long)cartons["serialNos"][0]["itemSerialId"]);
        }

        /// <summary>
        /// CreatePallet moves a carton from its old pallet onto a new pallet, using a serial the
        /// caller chooses. A later scan of that carton brings the new pallet.
        /// </summary>
        [Fact]
        public async Task Palletizing_takes_the_serial_off_its_old_pallet_onto_a_new_one_named_by_the_caller_that_a_scan_then_brings()
        {
            Grant("INBOUND_TO_PRILENOR", "INBOUND");
            string wh = Unique("WH"), serial = Unique("SN"), newPallet = Unique("PL");
            long warehouseId = Warehouse(wh);
            long bin = Bin(Unique("BIN"), warehouseId);
            var sku = Sku(Unique("SKU"));
            // The old pallet is given Qty 2 and Packages 2 but only this one child row. After the
            // carton moves, both values drop by one, from 2 to 1.
            long oldPallet = Insert("a_item_serial", new { Serial = Unique("PL"), EncodedEPC = Unique("PL"), BinId = bin, Qty = 2, Packages = 2, IsPallet = 1, IsActive = 1, IsReceived = 1, CreatedBy = 1 });
            long serialId = Insert("a_item_serial", new { Serial = serial, EncodedEPC = serial, ItemMasterId = sku.Item, ItemUomId = sku.Uom, BinId = bin, Qty = 1, ParentSerialId = oldPallet, IsActive = 1, IsReceived = 1, CreatedBy = 1 });
            HttpClient client = await LoginAsync();

            JObject palletized = await CallAsync(client, HttpMethod.Post, "/api/v1/PRILENOR/Inbound/Pallet/CreatePallet", new
            {
                Warehouse = new { Code = wh }, PalletSerial = newPallet, ItemSerialList = new[] { new { SerialNo = serial } }
            });

            Assert.True((bool)palletized["success"], palletized.ToString());
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_item_serial WHERE ItemSerialId = @oldPallet AND Qty = 1 AND Packages = 1", new { oldPallet }));
            // The new pallet row takes the caller's name as both Serial and EncodedEPC. It is
            // flagged IsPallet, holds Qty 1 and Packages 1 for its single carton, and sits in the
            // carton's bin. The carton's ParentSerialId now points to it.
            Assert.Equal(1L, Count(@"SELECT COUNT(*) FROM a_item_serial p JOIN a_item_serial c ON c.ParentSerialId = p.ItemSerialId
                WHERE c.ItemSerialId = @serialId AND p.Serial = @newPallet AND p.EncodedEPC = @newPallet AND p.IsPallet = 1 AND p.Qty = 1 AND p.Packages = 1 AND p.BinId = @bin", new { serialId, newPallet, bin }));

            // The new pallet has no SKU or unit of its own; scanning its one carton brings it.
            Grant("Data", "None");
            // The client logged in before this second Grant, and the same client is used for the
            // scan.
            JObject scanned = await CallAsync(client, HttpMethod.Put, "/api/v1/PRILENOR/Data/AddPalletSerials", new { Warehouse = new { Code = wh }, SerialList = new[] { new { SerialNo = serial } } });
            Assert.True((bool)scanned["success"], scanned.ToString());
            // Scanning the only carton completes the new pallet, so serialNos[0] is that pallet,
            // found by its serial text.
            Assert.Equal(newPallet, (string)scanned["serialNos"][0]["serialNo"]);
        }

        /// <summary>
        /// Sales return by serial accepts only serials whose picking serial Container reads
        /// "Damaged". One refused serial fails the whole list. An accepted serial is moved back to
        /// receiving staging and recorded as a misc return.
        /// </summary>
        [Fact]
        public async Task Sales_return_brings_a_damaged_delivery_back_to_receiving_staging_and_refuses_a_delivered_one()
        {
            Grant("SalesOrder", "Write");
            string wh = Unique("WH");
            long warehouseId = Warehouse(wh);
            long staging = Bin(Unique("RCV"), warehouseId, receiving: true);
            long shipped = Bin(Unique("ISS"), warehouseId, issuance: true);
            var sku = Sku(Unique("SKU"));
            HttpClient client = await LoginAsync();
            (string Serial, long SerialId, long PickingSerialId) Delivered(string status)
            {
                // Each call builds its own issued and picked serial in the issuance bin and a
                // picked order with IntegrationKey 9. It sets the picking serial's Container to
                // the given status, adds a delivery order, and returns the three values the
                // assertions use.
                string serial = Unique("SN");
                long serialId = Insert("a_item_serial", new { Serial = serial, EncodedEPC = serial, ItemMasterId = sku.Item, ItemUomId = sku.Uom, BinId = shipped, Qty = 1, IsActive = 1, IsReceived = 1, IsPicked = 1, IsIssued = 1, CreatedBy = 1 });
                var (orderId, _, _, pickingSerialId) = PickingFor(warehouseId, sku, serialId, picked: true);
                Scalar("UPDATE a_order SET IntegrationKey = 9 WHERE OrderId = @orderId; UPDATE a_picking_serial SET Container = @status WHERE PickingSerialId = @pickingSerialId", new { orderId, status, pickingSerialId });
                DeliveryOrderFor(Unique("DO"), orderId, sku, serialId, pickingSerialId);
                return (serial, serialId, pickingSerialId);
            }
            var delivered = Delivered("Delivered");
            var damaged = Delivered("Damaged");

            JObject refused = await CallAsync(client, HttpMethod.Put, "/api/v1/PRILENOR/Return/Return/PrilenorUpdateSalesReturnBySerials", new { Warehouse = new { Code = wh }, ItemSerialList = new[] { new { SerialNo = delivered.Serial } } });
            Assert.False((bool)refused["success"]);
            // After the refusal, the delivered serial is still IsIssued and still in the issuance
            // bin.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_item_serial WHERE ItemSerialId = @SerialId AND IsIssued = 1 AND BinId = @shipped", new { delivered.SerialId, shipped }));

            // One refused serial refuses the whole list: the damaged one listed before it stays out.
            JObject mixed = await CallAsync(client, HttpMethod.Put, "/api/v1/PRILENOR/Return/Return/PrilenorUpdateSalesReturnBySerials", new { Warehouse = new { Code = wh }, ItemSerialList = new[] { new { SerialNo = damaged.Serial }, new { SerialNo = delivered.Serial } } });
            Assert.False((bool)mixed["success"]);
            // The damaged serial was valid on its own but got no a_misc_serial row, because the
            // delivered serial after it failed the request.
            Assert.Equal(0L, Count("SELECT COUNT(*) FROM a_misc_serial WHERE ItemSerialId = @SerialId", new { damaged.SerialId }));

            JObject returned = await CallAsync(client, HttpMethod.Put, "/api/v1/PRILENOR/Return/Return/PrilenorUpdateSalesReturnBySerials", new { Warehouse = new { Code = wh }, ItemSerialList = new[] { new { SerialNo = damaged.Serial } } });
            Assert.True((bool)returned["success"], returned.ToString());
            // After a successful return the serial is no longer issued or picked, is received, and
            // sits in the receiving staging bin, not the issuance bin.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_item_serial WHERE ItemSerialId = @SerialId AND IsIssued = 0 AND IsPicked = 0 AND IsReceived = 1 AND BinId = @staging", new { damaged.SerialId, staging }));
            Assert.Equal(1L, Count(@"SELECT COUNT(*) FROM a_picking_serial p JOIN a_delivery_order_serial d ON d.PickingSerialId = p.PickingSerialId
                WHERE p.PickingSerialId = @PickingSerialId AND p.Container = 'Returned (Damaged)' AND d.IsReturn = 1", new { damaged.PickingSerialId }));
            // Remark holds the order's IntegrationKey 9 as text. The same trip-key-in-Remark
            // convention is used when misc returns are seeded further down.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_misc_serial WHERE ItemSerialId = @SerialId AND Remark = '9'", new { damaged.SerialId }));
        }

        /// <summary>
        /// Unpicking one serial must clear the picked state at every level it touches: the picking
        /// serial, the item serial, the picking detail and header, the order detail and the order.
        /// </summary>
        [Fact]
        public async Task Unpick_takes_the_serial_off_the_picking_and_its_order()
        {
            Grant("InventoryPicking", "View");
            long warehouseId = Warehouse(Unique("WH"));
            Bin(Unique("RCV"), warehouseId, receiving: true);
            var sku = Sku(Unique("SKU"));
            long serialId = Serial(Unique("SN"), sku, Bin(Unique("BIN"), warehouseId));
            // The serial row is marked IsPicked before PickingFor builds the picking, so the
            // unpick has a picked item serial to clear.
            Scalar("UPDATE a_item_serial SET IsPicked = 1 WHERE ItemSerialId = @serialId", new { serialId });
            var (orderId, pickingId, _, pickingSerialId) = PickingFor(warehouseId, sku, serialId, picked: true);
            HttpClient client = await LoginAsync();

            // The request's OrderId field carries the picking id, not the order id, and the
            // warehouse is given by id instead of by code.
            JObject unpicked = await CallAsync(client, HttpMethod.Put, "/api/v1/PRILENOR/Outbound/Picking/PrilenorUpdatePickingSerial", new
            {
                Warehouse = new { WarehouseId = warehouseId }, OrderId = pickingId, ItemSerialList = new[] { new { ItemSerialId = serialId } }
            });

            Assert.True((bool)unpicked["success"], unpicked.ToString());
            // The single joined count requires every picked flag to be 0 and both PickedQty
            // columns to be 0 for this picking serial and order at once.
            Assert.Equal(1L, Count(@"SELECT COUNT(*) FROM a_picking_serial ps JOIN a_item_serial s ON s.ItemSerialId = ps.ItemSerialId
                JOIN a_picking_detail pd ON pd.PickingDetailId = ps.PickingDetailId JOIN a_picking p ON p.PickingId = pd.PickingId
                JOIN a_order_detail od ON od.OrderDetailId = pd.OrderDetailId JOIN a_order o ON o.OrderId = p.OrderId
                WHERE ps.PickingSerialId = @pickingSerialId AND ps.IsPicked = 0 AND s.IsPicked = 0 AND pd.PickedQty = 0 AND p.IsPicked = 0
                AND od.PickedQty = 0 AND o.IsPicked = 0 AND o.OrderId = @orderId", new { pickingSerialId, orderId }));
        }

        /// <summary>
        /// The disposal route takes a bare JSON array of disposal ids. It must flag both the
        /// disposal and its serial row as posted.
        /// </summary>
        [Fact]
        public async Task Disposal_posted_to_petabytes_is_marked_posted_with_its_serials()
        {
            long serialId = Serial(Unique("SN"), Sku(Unique("SKU")), Bin(Unique("BIN")));
            long disposalId = Insert("a_disposal", new { WarehouseId, RefNo = Unique("DS"), IsActive = 1, CreatedBy = 1 });
            long disposalSerialId = Insert("a_disposal_serial", new { DisposalId = disposalId, ItemSerialId = serialId, IsActive = 1, CreatedBy = 1 });
            HttpClient client = await LoginAsync();

            JObject posted = await CallAsync(client, HttpMethod.Post, "/api/v1/PRILENOR/Disposal/Disposal", new[] { disposalId });

            Assert.True((bool)posted["success"], posted.ToString());
            // PostedBy is expected to be 1 on the header, and IsPosted is checked on both header
            // and serial.
            Assert.Equal(1L, Count(@"SELECT COUNT(*) FROM a_disposal d JOIN a_disposal_serial s ON s.DisposalId = d.DisposalId
                WHERE d.DisposalId = @disposalId AND d.IsPosted = 1 AND d.PostedBy = 1 AND s.DisposalSerialId = @disposalSerialId AND s.IsPosted = 1", new { disposalId, disposalSerialId }));
        }

        /// <summary>
        /// The write-off route takes an array of write-off ids. Only the header is checked:
        /// IsPosted, PostedBy 1 and a non-null PostedDate.
        /// </summary>
        [Fact]
        public async Task Write_off_posted_to_petabytes_is_marked_posted()
        {
            long serialId = Serial(Unique("SN"), Sku(Unique("SKU")), Bin(Unique("BIN")));
            long writeOffId = Insert("a_write_off", new { WarehouseId, RefNo = Unique("WO"), IsActive = 1, CreatedBy = 1 });
            Insert("a_write_off_serial", new { WriteOffId = writeOffId, ItemSerialId = serialId, IsActive = 1, CreatedBy = 1 });
            HttpClient client = await LoginAsync();

            JObject posted = await CallAsync(client, HttpMethod.Post, "/api/v1/PRILENOR/WriteOff/WriteOff", new[] { writeOffId });

            Assert.True((bool)posted["success"], posted.ToString());
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_write_off WHERE WriteOffId = @writeOffId AND IsPosted = 1 AND PostedBy = 1 AND PostedDate IS NOT NULL", new { writeOffId }));
        }

        [Fact]
        public async Task Receiving_and_return_posted_to_petabytes_are_saved_as_posted_with_their_lines_and_serials()
        {
            var sku = Sku(Unique("SKU"));
            // tripId 41 is stored as the receiving's IntegrationKey and, as text, in the misc
            // serial's Remark, the two places a trip is recorded in this class.
            long serialId = Serial(Unique("SN"), sku, Bin(Unique("BIN"))), tripId = 41;
            string refNo = Unique("RC");
            long receivingId = Insert("a_receiving", new { CompanyId, WarehouseId, ReceivingRefNo = refNo, IntegrationKey = tripId, IsActive = 1, CreatedBy = 1 });
            long receivingDetailId = Insert("a_receiving_detail", new { ReceivingId = receivingId, LineNo = 1, ItemMasterId = sku.Item, ItemUomId = sku.Uom, Qty = 1, IsActive = 1, CreatedBy = 1 });
            Insert("a_receiving_serial", new { ReceivingDetailId = receivingDetailId, ReceivingId = receivingId, ItemSerialId = serialId, Qty = 1, IsActive = 1, IsReceived = 1, CreatedBy = 1 });
            long miscId = Insert("a_misc", new { WarehouseId, RefNo = Unique("RT"), IsActive = 1, CreatedBy = 1 });
            long miscDetailId = Insert("a_misc_detail", new { MiscId = miscId, LineNo = 1, ItemMasterId = sku.Item, ItemUomId = sku.Uom, Qty = 1, IsActive = 1, CreatedBy = 1 });
            Insert("a_misc_serial", new { MiscDetailId = miscDetailId, ItemSerialId = serialId, Qty = 1, IsActive = 1, Remark = tripId.ToString(), CreatedBy = 1 });
            HttpClient client = await LoginAsync();

            // Receiving is posted by its ref number with PUT, while the return is posted by item
            // serial id with POST.
            JObject received = await CallAsync(client, HttpMethod.Put, "/api/v1/PRILENOR/Inbound/Receiving", new[] { refNo });
            JObject returned = await CallAsync(client, HttpMethod.Post, "/api/v1/PRILENOR/Return/Return", new[] { serialId });

            Assert.True((bool)received["success"] && (bool)returned["success"], received.ToString() + returned);
            // IsPosted columns are tested as booleans in MySQL. The header, line and serial must
            // each be flagged for the single joined row to count.
            Assert.Equal(1L, Count(@"SELECT COUNT(*) FROM a_receiving r JOIN a_receiving_detail d ON d.ReceivingId = r.ReceivingId JOIN a_receiving_serial s ON s.ReceivingDetailId = d.ReceivingDetailId
                WHERE r.ReceivingId = @receivingId AND r.IsPosted AND d.IsPosted AND s.IsPosted", new { receivingId }));
            Assert.Equal(1L, Count(@"SELECT COUNT(*) FROM a_misc m JOIN a_misc_detail d ON d.MiscId = m.MiscId JOIN a_misc_serial s ON s.MiscDetailId = d.MiscDetailId
                WHERE m.MiscId = @miscId AND m.IsPosted AND d.IsPosted AND s.IsPosted", new { miscId }));
        }

        /// <summary>
        /// Each order's picking and delivery order are posted once by a user call with ids and once
        /// by the integration reading them by RefNo and TripID. The two orders are crossed so that
        /// every route is hit once and every document gets posted.
        /// </summary>
        [Fact]
        public async Task Pickings_and_delivery_orders_sent_to_or_read_by_petabytes_are_saved_as_posted()
        {
            long warehouseId = Warehouse(Unique("WH"));
            var sku = Sku(Unique("SKU"));
            var orders = new List<(string RefNo, long Order, long Picking, string DeliveryNo, long DeliveryOrder)>();
            for (int i = 0; i < 2; i++)
            {
                long serialId = Serial(Unique("SN"), sku, Bin(Unique("STG"), warehouseId, issuance: true));
                var (orderId, pickingId, _, pickingSerialId) = PickingFor(warehouseId, sku, serialId, picked: true);
                string deliveryNo = Unique("DO");
                // IntegrationKey is set to the order's own id, so TripID = Order in the reads
                // below matches it.
                Scalar("UPDATE a_order SET IntegrationKey = OrderId WHERE OrderId = @orderId", new { orderId });
                orders.Add(((string)Scalar("SELECT RefNo FROM a_order WHERE OrderId = @orderId", new { orderId }), orderId, pickingId, deliveryNo, DeliveryOrderFor(deliveryNo, orderId, sku, serialId, pickingSerialId).DeliveryOrder));
            }
            HttpClient client = await LoginAsync(), petabytes = ApiKeyClient();

            // Order 0's picking is posted by PUT and its delivery order by the GET read. Order 1
            // is the other way round. The loop below then checks all four documents.
            JObject[] answers =
            {
                await CallAsync(client, HttpMethod.Put, "/api/v1/PRILENOR/Outbound/Picking", new[] { orders[0].Picking }),
                await CallAsync(petabytes, HttpMethod.Get, "/api/v1/PRILENOR/Outbound/Picking", new { orders[1].RefNo, TripID = orders[1].Order }),
                await CallAsync(client, HttpMethod.Put, "/api/v1/PRILENOR/Outbound/DeliveryOrder", new[] { orders[1].DeliveryNo }),
                await CallAsync(petabytes, HttpMethod.Get, "/api/v1/PRILENOR/Outbound/DeliveryOrder", new { orders[0].RefNo, TripID = orders[0].Order }),
            };

            Assert.All(answers, answer => Assert.True((bool)answer["success"], answer.ToString()));
            foreach (var order in orders)
            {
                Assert.Equal(1L, Count(@"SELECT COUNT(*) FROM a_picking p JOIN a_picking_detail d ON d.PickingId = p.PickingId JOIN a_picking_serial s ON s.PickingDetailId = d.PickingDetailId
                    WHERE p.PickingId = @Picking AND p.IsPosted AND d.IsPosted AND s.IsPosted", new { order.Picking }));
                Assert.Equal(1L, Count(@"SELECT COUNT(*) FROM a_delivery_order o JOIN a_delivery_order_detail d ON d.DeliveryOrderId = o.DeliveryOrderId JOIN a_delivery_order_serial s ON s.DeliveryOrderDetailId = d.DeliveryOrderDetailId
                    WHERE o.DeliveryOrderId = @DeliveryOrder AND o.IsPosted AND d.IsPosted AND s.IsPosted", new { order.DeliveryOrder }));
            }
        }

        [Fact]
        public async Task Picked_orders_are_listed_for_packing_by_warehouse()
        {
            long warehouseId = Warehouse(Unique("WH"));
            var sku = Sku(Unique("SKU"));
            // The staging bin here is not flagged for issuance. The picking is still listed for
            // packing because it is picked.
            long pickingId = PickingFor(warehouseId, sku, Serial(Unique("SN"), sku, Bin(Unique("STG"), warehouseId)), picked: true).Picking;
            HttpClient client = await LoginAsync();

            // IsPack=true and the new warehouse's id are passed on the query string.
            JObject listed = await CallAsync(client, HttpMethod.Get, "/api/v1/PRILENOR/Outbound/Picking/PrilenorGetAllPickingOrdersByLoc?IsPack=true&warehouseId=" + warehouseId);

            Assert.True((bool)listed["success"], listed.ToString());
            // The list must contain exactly this one picking id, since the warehouse was just
            // created and holds no other picking.
            Assert.Equal(new[] { pickingId }, listed["orders"].Select(x => (long)x["orderId"]));
        }

        /// <summary>
        /// A receiving order from the integration must create its serial in the warehouse's
        /// receiving staging bin. The warehouse also has an ordinary bin, created before staging.
        /// </summary>
        [Fact]
        public async Task Receiving_order_from_petabytes_puts_its_serial_in_the_staging_bin_of_a_later_zone()
        {
            string wh = Unique("WH"), code = Unique("SKU"), serial = Unique("SN");
            long warehouseId = Warehouse(wh);
            Bin(Unique("RCK"), warehouseId);
            long staging = Bin(Unique("STG"), warehouseId, receiving: true);
            Sku(code);
            // The CollectionID is the largest IntegrationKey below 2000000000 plus one. For
            // example, a maximum of 41 gives 42, and an empty table gives COALESCE(0) + 1 = 1.
            long collection = Count("SELECT COALESCE(MAX(IntegrationKey), 0) + 1 FROM a_receiving WHERE IntegrationKey < 2000000000");

            JObject created = await CallAsync(ApiKeyClient(), HttpMethod.Post, "/api/v1/PRILENOR/Inbound/Receiving", new
            {
                Orders = new[] { new { RefNo = Unique("RCV"), CollectionID = collection, EntityCode = "E1", WarehouseCode = wh,
                    Details = new[] { new { Serial = serial, EPC = serial, Code = code, UOM = "PCS", Quantity = 1 } } } }
            });
            Assert.True((bool)created["success"], created.ToString());
            // The new serial's BinId, read by its serial text, must be the staging bin's id.
            Assert.Equal(staging, Count("SELECT BinId FROM a_item_serial WHERE Serial = @serial", new { serial }));
        }

        /// <summary>
        /// Two serials on one misc line of Qty 2 are posted together, and both carry Remark "41".
        /// </summary>
        [Fact]
        public async Task Return_of_two_serials_of_one_sales_return_is_posted_to_petabytes_once_with_both()
        {
            var sku = Sku(Unique("SKU"));
            long binId = Bin(Unique("BIN"));
            long first = Serial(Unique("SN"), sku, binId), second = Serial(Unique("SN"), sku, binId);
            string refNo = Unique("RT");
            long miscDetailId = Insert("a_misc_detail", new { MiscId = Insert("a_misc", new { WarehouseId, RefNo = refNo, IsActive = 1, CreatedBy = 1 }), LineNo = 1, ItemMasterId = sku.Item, ItemUomId = sku.Uom, Qty = 2, IsActive = 1, CreatedBy = 1 });
            foreach (long serialId in new[] { first, second })
                Insert("a_misc_serial", new { MiscDetailId = miscDetailId, ItemSerialId = serialId, Qty = 1, IsActive = 1, Remark = "41", CreatedBy = 1 });
            HttpClient client = await LoginAsync();

            JObject returned = await CallAsync(client, HttpMethod.Post, "/api/v1/PRILENOR/Return/Return", new[] { first, second });

            Assert.True((bool)returned["success"], returned.ToString());
            // The response message is compared verbatim, including the order count, the ref number
            // and the serial value count, so any change to its wording fails this test.
            Assert.Equal($"Returns: 1 order(s) updated ({refNo}), 4 serial value(s)", (string)returned["message"]);
        }
    }
}
