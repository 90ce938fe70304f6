/*
 * Integration tests that drive the Dorvanix V2 HTTP endpoints for receiving, picking, store sales,
 * putaway, carton amendment, tag jobs and summary recalculation against a real database. Most
 * tests seed rows through JobTest helpers, optionally Grant a module and function, log in, send
 * one request with CallAsync, then assert the JSON "success" flag and query the resulting rows
 * with Count or Scalar. Codes come from Unique so tests never depend on earlier rows. Where a
 * Grant appears it always runs before LoginAsync. SellTwoSerialsInStore and AmendCarton build
 * scenarios that two tests each reuse with different inputs or repeat counts.
 */
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Cyrivel.Tests
{
    /// <summary>Dorvanix V2 jobs: receiving un-pairing, picking pairing, and the handheld login's locations.</summary>
    [Collection("Cyrivel")]
    public class DorvanixV2Tests : JobTest
    {
        /// <summary>
        /// The factory comes from the "Cyrivel" xUnit collection and is handed to JobTest. Test
        /// classes in one collection share that factory and do not run in parallel with each other.
        /// </summary>
        public DorvanixV2Tests(CyrivelFactory factory) : base(factory)
        {
        }

        [Fact]
        public async Task Unpairing_a_scanned_serial_deactivates_it_and_recounts_the_receiving_line()
        {
            // Grant comes before LoginAsync so the grant already exists when the session is
            // opened.
            Grant("STOCK_TRANSFER", "FRONT_END_LIST");
            long warehouseId = Warehouse(Unique("WH"));
            // The bin is flagged as a receiving bin, and both serials below are created in it so
            // they count as staged for this receipt.
            long stagingBin = Bin(Unique("RCV"), warehouseId, receiving: true);
            var sku = Sku(Unique("SKU"));
            // Two serials of one SKU: kept stays paired throughout, and unpaired is the one the
            // request removes.
            long kept = Serial(Unique("SN"), sku, stagingBin), unpaired = Serial(Unique("SN"), sku, stagingBin);
            long receiving = Insert("a_receiving", new { CompanyId, WarehouseId = warehouseId, ReceivingRefNo = Unique("ASN"), DocType = "ASN", IsActive = 1, CreatedBy = 1 });
            // GeneratedQty starts at 2 to match the two receiving_serial links inserted just
            // below, so the recount after un-pairing can be checked as 2 becoming 1.
            long detail = Insert("a_receiving_detail", new { ReceivingId = receiving, LineNo = 1, ItemMasterId = sku.Item, ItemUomId = sku.Uom, Qty = 2, GeneratedQty = 2, IsActive = 1, CreatedBy = 1 });
            foreach (long serial in new[] { kept, unpaired })
                Insert("a_receiving_serial", new { ReceivingDetailId = detail, ItemSerialId = serial, Qty = 1, IsActive = 1, CreatedBy = 1 });
            HttpClient client = await LoginAsync();

            // IsPairing is left out, unlike the pairing test further down, so this call takes the
            // un-pairing path. Only unpaired is listed, and it is marked IsSelected in
            // ReceivedDetail.
            JObject answer = await CallAsync(client, HttpMethod.Post, "/api/v2/dorvanix/Receiving/UpdateReceivingOrder_Retry", new
            {
                OrderId = receiving,
                Warehouse = new { WarehouseId = warehouseId },
                ReceivedDetail = new[] { new { ItemSerialList = new[] { new { IsSelected = true, ItemSerialId = unpaired } } } },
                ItemSerialList = new[] { new { ItemSerialId = unpaired } }
            });

            // Passing the whole answer as the message makes a failed assertion show the server's
            // reply.
            Assert.True((bool)answer["success"], answer.ToString());
            // The un-paired serial row itself must no longer be active, not just its link.
            Assert.Equal(0L, Count("SELECT COUNT(*) FROM a_item_serial WHERE ItemSerialId = @unpaired AND IsActive", new { unpaired }));
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_receiving_serial WHERE ReceivingDetailId = @detail AND IsActive", new { detail }));
            // Worked number: two active links minus the one un-paired leaves GeneratedQty 1 on the
            // line.
            Assert.Equal(1m, (decimal)Scalar("SELECT GeneratedQty FROM a_receiving_detail WHERE ReceivingDetailId = @detail", new { detail }));
            // The order header must be stamped with UpdatedBy 1.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_receiving WHERE ReceivingId = @receiving AND UpdatedBy = 1", new { receiving }));
            // The system log row is written in the background after the answer.
            for (int i = 0; i < 50 && Count("SELECT COUNT(*) FROM a_system_log WHERE RefId = @receiving", new { receiving }) == 0; i++)
                await Task.Delay(100);
            // The polling above runs at most 50 times with a 100 ms delay, about five seconds in
            // all, and stops as soon as a row appears. This then requires exactly one log row for
            // the order, under the test company, not yet synced, and attributed to the logged-in
            // user name.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_system_log WHERE RefId = @receiving AND CompanyId = @CompanyId AND NOT Sync AND TransactedBy = 'admin'", new { receiving, CompanyId }));
        }

        [Fact]
        public async Task Unpairing_a_serial_of_another_orders_line_is_refused_and_leaves_it_paired()
        {
            Grant("STOCK_TRANSFER", "FRONT_END_LIST");
            long warehouseId = Warehouse(Unique("WH"));
            // The warehouse gets a receiving bin like the other receiving tests, though no serial
            // is placed in it here.
            Bin(Unique("RCV"), warehouseId, receiving: true);
            var sku = Sku(Unique("SKU"));
            // The serial is paired under this order's line.
            long pairedOrder = Insert("a_receiving", new { CompanyId, WarehouseId = warehouseId, ReceivingRefNo = Unique("ASN"), DocType = "ASN", IsActive = 1, CreatedBy = 1 });
            long pairedDetail = Insert("a_receiving_detail", new { ReceivingId = pairedOrder, LineNo = 1, ItemMasterId = sku.Item, ItemUomId = sku.Uom, Qty = 2, GeneratedQty = 2, IsActive = 1, CreatedBy = 1 });
            // The request names this order instead, and its line has no serials at all.
            long otherOrder = Insert("a_receiving", new { CompanyId, WarehouseId = warehouseId, ReceivingRefNo = Unique("ASN"), DocType = "ASN", IsActive = 1, CreatedBy = 1 });
            Insert("a_receiving_detail", new { ReceivingId = otherOrder, LineNo = 1, ItemMasterId = sku.Item, ItemUomId = sku.Uom, Qty = 2, IsActive = 1, CreatedBy = 1 });
            HttpClient client = await LoginAsync();

            // The current and the V2 un-pairing both check that the scanned serial is under the given order.
            foreach (string route in new[] { "UpdateReceivingOrder", "UpdateReceivingOrder_V2" })
            {
                // A fresh EPC and serial on each pass keep the first route's outcome from
                // affecting the second.
                string epc = Unique("EPC");
                long serial = Serial(epc, sku, Bin(Unique("BIN"), warehouseId));
                // IsReceived is cleared so the serial looks scanned but not yet received, which is
                // the state these un-pairing routes act on.
                Scalar("UPDATE a_item_serial SET IsReceived = 0 WHERE ItemSerialId = @serial", new { serial });
                Insert("a_receiving_serial", new { ReceivingDetailId = pairedDetail, ItemSerialId = serial, Qty = 1, IsActive = 1, CreatedBy = 1 });

                // The mismatch under test: OrderId is otherOrder, but the scanned EPC and DetailId
                // belong to pairedDetail under pairedOrder.
                JObject answer = await CallAsync(client, HttpMethod.Post, "/api/v2/dorvanix/Receiving/" + route, new
                {
                    OrderId = otherOrder,
                    Warehouse = new { WarehouseId = warehouseId },
                    ItemSerialList = new[] { new { SerialNo = epc, DetailId = pairedDetail } }
                });

                Assert.False((bool)answer["success"], route + ": " + answer);
                // The join requires the serial and its receiving link to both still be active, so
                // neither half of the pairing was undone.
                Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_item_serial s JOIN a_receiving_serial r ON r.ItemSerialId = s.ItemSerialId WHERE s.ItemSerialId = @serial AND s.IsActive AND r.IsActive", new { serial }));
            }
        }

        [Fact]
        public async Task Retry_pairing_inserts_the_serial_with_its_receiving_link_and_counts_it_on_the_line()
        {
            Grant("STOCK_TRANSFER", "FRONT_END_LIST");
            long warehouseId = Warehouse(Unique("WH"));
            long stagingBin = Bin(Unique("RCV"), warehouseId, receiving: true);
            var sku = Sku(Unique("SKU"));
            long receiving = Insert("a_receiving", new { CompanyId, WarehouseId = warehouseId, ReceivingRefNo = Unique("ASN"), DocType = "ASN", IsActive = 1, CreatedBy = 1 });
            // No GeneratedQty is set, so the value of 1 asserted later comes from this single
            // pairing.
            long detail = Insert("a_receiving_detail", new { ReceivingId = receiving, LineNo = 1, ItemMasterId = sku.Item, ItemUomId = sku.Uom, Qty = 2, IsActive = 1, CreatedBy = 1 });
            // The EPC exists nowhere yet, so the endpoint itself must create the serial row.
            string epc = Unique("EPC");
            HttpClient client = await LoginAsync();

            // IsPairing true makes the Retry route pair rather than un-pair. The single entry
            // carries the item and UoM the new serial needs.
            JObject answer = await CallAsync(client, HttpMethod.Post, "/api/v2/dorvanix/Receiving/UpdateReceivingOrder_Retry", new
            {
                IsPairing = true,
                OrderId = receiving,
                Warehouse = new { WarehouseId = warehouseId },
                ItemSerialList = new[] { new { SerialNo = epc, DetailId = detail, Qty = 1, ItemMasterId = sku.Item, ItemUomId = sku.Uom } }
            });

            Assert.True((bool)answer["success"], answer.ToString());
            // The new serial must be active and sit in the warehouse's receiving staging bin, and
            // be linked to the requested line through an active receiving_serial row.
            Assert.Equal(1L, Count(@"SELECT COUNT(*) FROM a_item_serial s JOIN a_receiving_serial r ON r.ItemSerialId = s.ItemSerialId
                WHERE s.EncodedEPC = @epc AND s.IsActive AND s.BinId = @stagingBin AND r.ReceivingDetailId = @detail AND r.IsActive", new { epc, stagingBin, detail }));
            // Worked number: one paired serial on a line that started with no GeneratedQty gives
            // 1.
            Assert.Equal(1m, (decimal)Scalar("SELECT GeneratedQty FROM a_receiving_detail WHERE ReceivingDetailId = @detail", new { detail }));
        }

        [Fact]
        public async Task Container_queries_list_the_newest_receipt_of_a_shared_container_and_refuse_an_unknown_one()
        {
            Grant("STOCK_TRANSFER", "FRONT_END_LIST");
            long warehouseId = Warehouse(Unique("WH"));
            long bin = Bin(Unique("RCV"), warehouseId, receiving: true);
            var sku = Sku(Unique("SKU"));
            // The container code is stored only in the Remarks of each receiving_serial link, and
            // newestNo and newest are overwritten on each pass.
            string container = Unique("CTN"), newestNo = null;
            long newest = 0;
            // Two receipts carry serials of the same container.
            for (int i = 0; i < 2; i++)
            {
                newestNo = Unique("ASN");
                // After the loop, newest and newestNo hold the order inserted on the second pass,
                // which is what the query must report.
                newest = Insert("a_receiving", new { CompanyId, WarehouseId = warehouseId, ReceivingRefNo = newestNo, DocType = "ASN", IsActive = 1, CreatedBy = 1 });
                // Each line is seeded with Qty 2 and ReceivedQty 1, and the query is expected to
                // report 1 pending.
                long detail = Insert("a_receiving_detail", new { ReceivingId = newest, LineNo = 1, ItemMasterId = sku.Item, ItemUomId = sku.Uom, Qty = 2, ReceivedQty = 1, IsActive = 1, CreatedBy = 1 });
                Insert("a_receiving_serial", new { ReceivingDetailId = detail, ItemSerialId = Serial(Unique("SN"), sku, bin), Qty = 1, Remarks = container, IsActive = 1, IsReceived = 1, CreatedBy = 1 });
            }
            HttpClient client = await LoginAsync();

            JObject shared = await CallAsync(client, HttpMethod.Get, "/api/v2/dorvanix/Receiving/QueryReceivingSkuByContainer?ContainerId=" + container);
            Assert.True((bool)shared["success"], shared.ToString());
            Assert.Equal(newest, (long)shared["orderId"]);
            Assert.Equal(newestNo, (string)shared["orderNo"]);
            // Single also asserts that only the newest order's line is listed, not the lines of
            // both receipts.
            Assert.Equal(1m, (decimal)shared["details"].Single()["pendingQty"]);

            foreach (string route in new[] { "QueryReceivingSkuByContainer", "QueryReceivingContainer" })
            {
                // Each pass uses a freshly generated container code that was never stored, so both
                // routes must refuse it.
                JObject unknown = await CallAsync(client, HttpMethod.Get, "/api/v2/dorvanix/Receiving/" + route + "?ContainerId=" + Unique("CTN"));
                Assert.False((bool)unknown["success"], route + ": " + unknown);
            }
        }

        [Fact]
        public async Task Factory_pairing_refuses_an_epc_listed_twice_and_inserts_no_serial()
        {
            Grant("STOCK_TRANSFER", "FRONT_END_LIST");
            long warehouseId = Warehouse(Unique("WH"));
            Bin(Unique("RCV"), warehouseId, receiving: true);
            var sku = Sku(Unique("SKU"));
            long receiving = Insert("a_receiving", new { CompanyId, WarehouseId = warehouseId, ReceivingRefNo = Unique("ASN"), DocType = "ASN", IsActive = 1, CreatedBy = 1 });
            long detail = Insert("a_receiving_detail", new { ReceivingId = receiving, LineNo = 1, ItemMasterId = sku.Item, ItemUomId = sku.Uom, Qty = 2, IsActive = 1, CreatedBy = 1 });
            string epc = Unique("EPC");
            HttpClient client = await LoginAsync();

            JObject answer = await CallAsync(client, HttpMethod.Put, "/api/v2/dorvanix/Receiving/UpdateFactoryPairing", new
            {
                OrderId = receiving,
                WarehouseId = warehouseId,
                Details = new[] { new { DetailId = detail, ItemMasterId = sku.Item, ItemUomId = sku.Uom, OrderSerialList = new[] { new { EPC = epc }, new { EPC = epc } } } }
            });

            Assert.False((bool)answer["success"], answer.ToString());
            // Not even one copy of the EPC may be stored, so a refused request leaves no partial
            // insert behind.
            Assert.Equal(0L, Count("SELECT COUNT(*) FROM a_item_serial WHERE EncodedEPC = @epc", new { epc }));
        }

        [Fact]
        public async Task Return_receiving_moves_a_serial_of_a_line_off_the_order_from_another_warehouse_without_failing()
        {
            Grant("STOCK_TRANSFER", "FRONT_END_LIST");
            // Two warehouses: the order's own warehouse and the one the serial currently sits in.
            long warehouseId = Warehouse(Unique("WH")), otherWarehouse = Warehouse(Unique("WH"));
            long stagingBin = Bin(Unique("RCV"), warehouseId, receiving: true);
            // The other warehouse gets an issuance staging bin, and only that one.
            Bin(Unique("ISS"), otherWarehouse, issuance: true);
            var ordered = Sku(Unique("SKU")); var offOrder = Sku(Unique("SKU"));
            // A return (RTN) order whose only line is for the ordered SKU.
            long receiving = Insert("a_receiving", new { CompanyId, WarehouseId = warehouseId, ReceivingRefNo = Unique("RTN"), DocType = "RTN", IsActive = 1, CreatedBy = 1 });
            Insert("a_receiving_detail", new { ReceivingId = receiving, LineNo = 1, ItemMasterId = ordered.Item, ItemUomId = ordered.Uom, Qty = 1, IsActive = 1, CreatedBy = 1 });
            // The serial belongs to offOrder, which has no line on the order, and sits in a plain
            // bin of the other warehouse.
            long serial = Serial(Unique("SN"), offOrder, Bin(Unique("BIN"), otherWarehouse));
            HttpClient client = await LoginAsync();

            JObject answer = await CallAsync(client, HttpMethod.Put, "/api/v2/dorvanix/Receiving/UpdateReturnReceiving", new
            {
                OrderId = receiving,
                WarehouseId = warehouseId,
                Details = new[] { new { ItemMasterId = offOrder.Item, ItemUomId = offOrder.Uom, OrderSerialList = new[] { new { ItemSerialId = serial } } } }
            });

            Assert.True((bool)answer["success"], answer.ToString());
            // Success alone is not enough: the serial must have moved into the receiving staging
            // bin of the order's warehouse.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_item_serial WHERE ItemSerialId = @serial AND BinId = @stagingBin", new { serial, stagingBin }));
        }

        [Fact]
        public async Task Transfer_receiving_counts_an_accepted_invalid_serial_once_when_its_item_has_two_picking_lines()
        {
            Grant("STOCK_TRANSFER", "FRONT_END_LIST");
            long warehouseId = Warehouse(Unique("WH"));
            var sku = Sku(Unique("SKU"));
            long serial = Serial(Unique("SN"), sku, Bin(Unique("BIN"), warehouseId));
            long order = Insert("a_order", new { CompanyId, WarehouseId = warehouseId, RefNo = Unique("STO"), DocType = "STO", IsActive = 1, CreatedBy = 1 });
            long picking = Insert("a_picking", new { WarehouseId = warehouseId, OrderId = order, RefNo = Unique("PK"), DocType = "STO", IsActive = 1, CreatedBy = 1 });
            // Two order lines for the same item, each with its own picking line of qty 1. This is
            // the duplication that must not double-count.
            for (int line = 1; line <= 2; line++)
            {
                long orderDetail = Insert("a_order_detail", new { OrderId = order, LineNo = line, ItemMasterId = sku.Item, ItemUomId = sku.Uom, Qty = 1, IsActive = 1, CreatedBy = 1 });
                Insert("a_picking_detail", new { PickingId = picking, OrderDetailId = orderDetail, Qty = 1, IsActive = 1, CreatedBy = 1 });
            }
            long deliveryOrder = Insert("a_delivery_order", new { OrderId = order, DeliveryRefNo = Unique("DO"), IsActive = 1, CreatedBy = 1 });
            // One delivery line of Qty 2 covers both picking lines of the item.
            long deliveryDetail = Insert("a_delivery_order_detail", new { DeliveryOrderId = deliveryOrder, ItemMasterId = sku.Item, ItemUomId = sku.Uom, Qty = 2 });
            HttpClient client = await LoginAsync();

            JObject answer = await CallAsync(client, HttpMethod.Put, "/api/v2/dorvanix/Receiving/UpdateTransferReceiving", new
            {
                OrderId = deliveryOrder,
                WarehouseId = warehouseId,
                OrderSerialList = new object[0],
                AcceptedInvalidSerialList = new[] { new { ItemSerialId = serial, ItemMasterId = sku.Item } }
            });

            Assert.True((bool)answer["success"], answer.ToString());
            // Worked number: one accepted serial gives ReceivedQty 1, not 2, even though the item
            // has two picking lines.
            Assert.Equal(1m, (decimal)Scalar("SELECT ReceivedQty FROM a_delivery_order_detail WHERE DeliveryOrderDetailId = @deliveryDetail", new { deliveryDetail }));
            // Exactly one picking_serial row may be flagged IsReceivedInvalid, so the serial was
            // not recorded under both lines.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_picking_serial WHERE ItemSerialId = @serial AND IsReceivedInvalid", new { serial }));
        }

        [Fact]
        public async Task Transfer_received_summary_lists_each_delivery_line_once_under_its_own_item()
        {
            Grant("STOCK_TRANSFER", "FRONT_END_LIST");
            long warehouseId = Warehouse(Unique("WH"));
            string codeA = Unique("SKU"), codeB = Unique("SKU");
            var skuA = Sku(codeA); var skuB = Sku(codeB);
            long order = Insert("a_order", new { CompanyId, WarehouseId = warehouseId, RefNo = Unique("STO"), DocType = "STO", IsActive = 1, CreatedBy = 1 });
            long deliveryOrder = Insert("a_delivery_order", new { OrderId = order, DeliveryRefNo = Unique("DO"), IsActive = 1, CreatedBy = 1 });
            int line = 0;
            // Each tuple pairs a SKU with the ReceivedQty stored on its delivery line: A is 1 and
            // B is 2.
            foreach (var (sku, received) in new[] { (skuA, 1), (skuB, 2) })
            {
                Insert("a_order_detail", new { OrderId = order, LineNo = ++line, ItemMasterId = sku.Item, ItemUomId = sku.Uom, Qty = 2, IsActive = 1, CreatedBy = 1 });
                Insert("a_delivery_order_detail", new { DeliveryOrderId = deliveryOrder, ItemMasterId = sku.Item, ItemUomId = sku.Uom, Qty = 2, ReceivedQty = received });
            }
            HttpClient client = await LoginAsync();

            JObject answer = await CallAsync(client, HttpMethod.Get, "/api/v2/dorvanix/Receiving/GetTransferReceivedDetails?OrderId=" + deliveryOrder);

            Assert.True((bool)answer["success"], answer.ToString());
            // Each detail is reduced to code and scannedQty and sorted by code, so the order of
            // the reply does not matter.
            var rows = answer["details"].Select(x => ((string)x["itemMasterCode"], (decimal)x["scannedQty"])).OrderBy(x => x.Item1).ToArray();
            // Comparing whole arrays also checks that exactly two rows come back, one per delivery
            // line, with no duplicates or swapped quantities.
            Assert.Equal(new[] { (codeA, 1m), (codeB, 2m) }.OrderBy(x => x.Item1).ToArray(), rows);
        }

        [Fact]
        public async Task Picking_pairing_picks_the_scanned_serial_into_the_issuance_staging_bin_and_links_it_to_the_delivery_order()
        {
            // No Grant is made here, so this route is called with whatever rights the login
            // already has.
            long warehouseId = Warehouse(Unique("WH"));
            long issuanceBin = Bin(Unique("ISS"), warehouseId, issuance: true);
            long shelf = Bin(Unique("BIN"), warehouseId);
            var sku = Sku(Unique("SKU"));
            long serialId = Serial(Unique("SN"), sku, shelf);
            // The order is reserved and its line carries ReservedQty 1, so the picked serial is
            // covered by the reservation.
            long order = Insert("a_order", new { CompanyId, WarehouseId = warehouseId, RefNo = Unique("SO"), DocType = "STO", IsActive = 1, IsReserved = 1, CreatedBy = 1 });
            long orderDetail = Insert("a_order_detail", new { OrderId = order, LineNo = 1, ItemMasterId = sku.Item, ItemUomId = sku.Uom, Qty = 1, ReservedQty = 1, IsActive = 1, CreatedBy = 1 });
            long picking = Insert("a_picking", new { WarehouseId = warehouseId, OrderId = order, RefNo = Unique("PK"), DocType = "STO", IsActive = 1, CreatedBy = 1 });
            long pickingDetail = Insert("a_picking_detail", new { PickingId = picking, OrderDetailId = orderDetail, Qty = 1, IsActive = 1, CreatedBy = 1 });
            long deliveryOrder = Insert("a_delivery_order", new { OrderId = order, DeliveryRefNo = Unique("DO"), IsActive = 1, CreatedBy = 1 });
            // The delivery line starts at Qty 0, so any link made to it comes from the pick.
            long deliveryDetail = Insert("a_delivery_order_detail", new { DeliveryOrderId = deliveryOrder, ItemMasterId = sku.Item, ItemUomId = sku.Uom, Qty = 0 });
            HttpClient client = await LoginAsync();

            JObject answer = await CallAsync(client, HttpMethod.Put, "/api/v2/dorvanix/Picking/UpdatePickingOrder", new
            {
                OrderId = picking,
                WarehouseId = warehouseId,
                Details = new[] { new { DetailId = pickingDetail, ItemMasterId = sku.Item, ScannedQty = 1, OrderSerialList = new[] {
                    new { ItemSerialId = serialId, BinId = shelf, WarehouseId = warehouseId, Qty = 1, IsActive = true, IsPicked = true, IsReceived = true } } } }
            });

            Assert.True((bool)answer["success"], answer.ToString());
            // The picking header must end up both picked and issued to a delivery order.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_picking WHERE PickingId = @picking AND IsPicked AND IsIssuedDO", new { picking }));
            Assert.Equal(1m, (decimal)Scalar("SELECT PickedQty FROM a_picking_detail WHERE PickingDetailId = @pickingDetail", new { pickingDetail }));
            // The join checks the whole chain: a picked picking_serial under the picking line,
            // linked by a delivery_order_serial to the delivery line.
            Assert.Equal(1L, Count(@"SELECT COUNT(*) FROM a_picking_serial ps JOIN a_delivery_order_serial ds ON ds.PickingSerialId = ps.PickingSerialId
                WHERE ps.PickingDetailId = @pickingDetail AND ps.ItemSerialId = @serialId AND ps.IsPicked AND ds.DeliveryOrderDetailId = @deliveryDetail", new { pickingDetail, serialId, deliveryDetail }));
            // The serial moves from the shelf into the issuance staging bin and is flagged
            // IsPicked.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_item_serial WHERE ItemSerialId = @serialId AND IsPicked AND BinId = @issuanceBin", new { serialId, issuanceBin }));
            // One ISSUANCE transaction with TotalQty 1 in the order's warehouse must carry the
            // serial.
            Assert.Equal(1L, Count(@"SELECT COUNT(*) FROM a_item_tran t JOIN a_item_tran_detail d ON d.ItemTranId = t.ItemTranId
                WHERE d.ItemSerialId = @serialId AND t.TranType = 'ISSUANCE' AND t.TotalQty = 1 AND t.TransactionWarehouseId = @warehouseId", new { serialId, warehouseId }));
        }

        [Fact]
        public async Task Handheld_login_marks_a_location_that_tracks_no_inventory_as_virtual()
        {
            string real = Unique("WH"), virtualCode = Unique("VWH");
            long realId = Warehouse(real), virtualId = Warehouse(virtualCode);
            // Both locations get the same LocationTypeId. IsTrackInventory takes the result of the
            // comparison, so it is true only for the real location.
            Scalar("UPDATE a_warehouse SET LocationTypeId = '09', IsTrackInventory = (WarehouseId = @realId) WHERE WarehouseId IN (@realId, @virtualId)", new { realId, virtualId });
            // A bare client from the factory is used because the test performs the login call
            // itself.
            HttpClient client = Factory.CreateClient();

            JObject login = await CallAsync(client, HttpMethod.Post, "/api/v2/dorvanix/Authenticate/Login", new { Username = "admin", Password = "Cyrivel#Admin1", DeviceType = "Android" });

            Assert.True((bool)login["success"], login.ToString());
            // The locations come back inside authHeader in the login answer.
            JToken[] locations = login["authHeader"]["locations"].ToArray();
            // Single also asserts that each code is listed exactly once.
            Assert.False((bool)locations.Single(x => (string)x["code"] == real)["isVirtual"]);
            Assert.True((bool)locations.Single(x => (string)x["code"] == virtualCode)["isVirtual"]);
        }

        [Fact]
        public async Task Summary_recalculation_counts_a_serial_of_any_bin_and_answers_success()
        {
            // This Bin overload gets only a code, with no warehouse passed.
            long bin = Bin(Unique("BIN"));
            Serial(Unique("SN"), Sku(Unique("SKU")), bin);
            HttpClient client = await LoginAsync();

            // The recalculation is posted with no body, so it covers every bin.
            JObject all = await CallAsync(client, HttpMethod.Post, "/api/v2/dorvanix/Data/InventoryCalculateUpdateSummary3");
            Assert.True((bool)all["success"], all.ToString());
            // Worked number: one serial in the new bin gives a bin_summary Count of 1.
            Assert.Equal(1m, (decimal)Scalar("SELECT Count FROM a_bin_summary WHERE BinId = @bin", new { bin }));

            // The standard variant is checked only for its success flag.
            JObject standard = await CallAsync(client, HttpMethod.Post, "/api/v2/dorvanix/Data/InventoryCalculateUpdateSummaryStandard");
            Assert.True((bool)standard["success"], standard.ToString());
        }

        [Fact]
        public async Task Store_mark_sold_of_two_epcs_succeeds_and_the_serials_keep_their_bin()
        {
            // Qty 0 with serials on a shelf bin: the mark-sold path that must leave the serials
            // where they are.
            var sale = await SellTwoSerialsInStore(0, inShelf: true);

            Assert.True((bool)sale.Answer["success"], sale.Answer.ToString());
            // Both serials must stay in their shelf bin and carry an UpdatedDate, so they were
            // touched without being moved.
            Assert.Equal(2L, Count("SELECT COUNT(*) FROM a_item_serial WHERE ItemMasterId = @Item AND BinId = @SerialBin AND UpdatedDate IS NOT NULL", new { sale.Item, sale.SerialBin }));
        }

        [Fact]
        public async Task Store_sale_of_two_in_stock_serials_marks_them_sold_in_the_issuance_staging_bin()
        {
            // Qty 1 with serials in the receiving bin: the sale path that moves stock.
            var sale = await SellTwoSerialsInStore(1, inShelf: false);

            Assert.True((bool)sale.Answer["success"], sale.Answer.ToString());
            // Both serials must be flagged IsSold and sit in the store's issuance staging bin.
            Assert.Equal(2L, Count("SELECT COUNT(*) FROM a_item_serial WHERE ItemMasterId = @Item AND IsSold AND BinId = @IssuanceBin", new { sale.Item, sale.IssuanceBin }));
        }

        /// <summary>A store with its staging bins and a user of it sends two of its serials (on a shelf or in the receiving bin) to MarkSold with the given quantity.</summary>
        private async Task<(JObject Answer, long Item, long SerialBin, long IssuanceBin)> SellTwoSerialsInStore(int qty, bool inShelf)
        {
            // A new warehouse is created on each call, so the two sale tests never share serials.
            long warehouseId = Warehouse(Unique("WH"));
            // This LocationTypeId makes the warehouse the store kind the sale endpoint acts on.
            Scalar("UPDATE a_warehouse SET LocationTypeId = '04' WHERE WarehouseId = @warehouseId", new { warehouseId });
            long receivingBin = Bin(Unique("RCV"), warehouseId, receiving: true), issuanceBin = Bin(Unique("ISS"), warehouseId, issuance: true);
            // inShelf picks either a separate plain bin or the receiving bin itself as the
            // serials' home.
            long serialBin = inShelf ? Bin(Unique("BIN"), warehouseId) : receivingBin;
            var sku = Sku(Unique("SKU"));
            string[] epcs = { Unique("EPC"), Unique("EPC") };
            foreach (string epc in epcs)
                Serial(epc, sku, serialBin);
            string user = Unique("U");
            // The new user belongs to the store's warehouse and copies the stored password value
            // of user 1, so LoginAsync(user) can log in as a store user.
            Insert("a_user", new { EntityId = 1, WarehouseId = warehouseId, UserGroupId, Username = user, Password = Scalar("SELECT Password FROM a_user WHERE UserId = 1"), IsActive = 1, CreatedBy = 1 });

            // The login is made as the store user, so the endpoint resolves the store from that
            // user's warehouse.
            JObject answer = await CallAsync(await LoginAsync(user), HttpMethod.Post, "/api/v2/Dorvanix/MarkSold/UpdateItemSerialsMySql", new
            {
                Serials = epcs.Select(epc => new { Epc = epc, Qty = qty, CreatedDate = "2026-12-14T08:30:00", Remark = "sale" })
            });
            // The tuple returns the bins the two tests assert against: where the serials started
            // and the issuance bin.
            return (answer, sku.Item, serialBin, issuanceBin);
        }

        [Fact]
        public async Task Zone_putaway_moves_the_found_serials_when_another_line_has_no_serial()
        {
            // Putaway needs a different module and function grant than the receiving tests.
            Grant("STOCK_PROCESSING", "FRONT_END_CONFIG");
            long warehouseId = Warehouse(Unique("WH"));
            // from holds the serial, to is where it must go, and other is a line that receives
            // nothing.
            long from = Bin(Unique("BIN"), warehouseId), to = Bin(Unique("BIN"), warehouseId), other = Bin(Unique("BIN"), warehouseId);
            var sku = Sku(Unique("SKU"));
            long serialId = Serial(Unique("SN"), sku, from);
            // Line builds one SKU detail for a target bin, reading the bin's ZoneId through Count
            // and its Code from a_bin. ScannedQty equals the number of serials passed in.
            object Line(long bin, long[] serials) => new
            {
                BinId = bin, ZoneId = Count("SELECT ZoneId FROM a_bin WHERE BinId = @bin", new { bin }), WarehouseId = warehouseId,
                ZoneCode = Scalar("SELECT Code FROM a_bin WHERE BinId = @bin", new { bin }), ItemMasterCode = "X", ScannedQty = serials.Length,
                OrderSerialList = serials.Select(id => new { ItemSerialId = id })
            };

            JObject answer = await CallAsync(await LoginAsync(), HttpMethod.Put, "/api/v2/dorvanix/Receiving/UpdateZonePutaway", new
            {
                WarehouseId = warehouseId,
                SkuDetails = new[] { Line(to, new[] { serialId }), Line(other, new long[0]) }
            });

            Assert.True((bool)answer["success"], answer.ToString());
            // Count reads the serial's BinId here, which must now be the to bin.
            Assert.Equal(to, Count("SELECT BinId FROM a_item_serial WHERE ItemSerialId = @serialId", new { serialId }));
            // Exactly one transaction detail row records the move of the serial.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_item_tran_detail WHERE ItemSerialId = @serialId", new { serialId }));
        }

        /// <summary>An order with an origin line holding a moved serial and an inactive one, and an empty target line; the amendment moves the serial to a new carton on the target line.</summary>
        private async Task<(long Origin, long Serial, object Body)> AmendCarton()
        {
            // Carton amendment is granted under the inventory module, not receiving.
            Grant("INVENTORY", "INVENTORY_CONFIG");
            long warehouseId = Warehouse(Unique("WH"));
            long bin = Bin(Unique("BIN"), warehouseId);
            var sku = Sku(Unique("SKU"));
            long moved = Serial(Unique("SN"), sku, bin), inactive = Serial(Unique("SN"), sku, bin);
            long receiving = Insert("a_receiving", new { CompanyId, WarehouseId = warehouseId, ReceivingRefNo = Unique("ASN"), DocType = "ASN", IsActive = 1, CreatedBy = 1 });
            // The origin line starts with ReceivedQty 2, and the target line on the same order
            // starts empty.
            long origin = Insert("a_receiving_detail", new { ReceivingId = receiving, LineNo = 1, ItemMasterId = sku.Item, ItemUomId = sku.Uom, Qty = 2, ReceivedQty = 2, IsActive = 1, CreatedBy = 1 });
            long target = Insert("a_receiving_detail", new { ReceivingId = receiving, LineNo = 2, ItemMasterId = sku.Item, ItemUomId = sku.Uom, Qty = 2, IsActive = 1, CreatedBy = 1 });
            long movedLink = Insert("a_receiving_serial", new { ReceivingDetailId = origin, ItemSerialId = moved, Qty = 1, Remarks = "CTN1", IsActive = 1, IsReceived = 1, CreatedBy = 1 });
            // The second link is already inactive. Once the active one moves, the origin line
            // holds only this inactive link.
            Insert("a_receiving_serial", new { ReceivingDetailId = origin, ItemSerialId = inactive, Qty = 1, Remarks = "CTN1", IsActive = 0, IsReceived = 1, CreatedBy = 1 });
            // The body puts the moved link into a fresh container on the target line. Remark
            // carries the item id and Remark2 the origin line id, both as strings.
            return (origin, moved, new
            {
                ContainerId = Unique("CTN"), OrderId = receiving, WarehouseId = warehouseId,
                NewEpcDetails = new[] { new { OrderSerialId = movedLink, ItemSerialId = moved, Remark = sku.Item.ToString(), Remark2 = origin.ToString() } },
                TargetContainerDetails = new[] { new { DetailId = target, ItemMasterId = sku.Item } }
            });
        }

        [Fact]
        public async Task Carton_amendment_sets_a_line_left_with_only_inactive_serials_to_zero_received()
        {
            // The returned body already names the target line and the link to move.
            var amend = await AmendCarton();

            JObject answer = await CallAsync(await LoginAsync(), HttpMethod.Put, "/api/v2/dorvanix/Receiving/UpdateContainerAmendment", amend.Body);

            Assert.True((bool)answer["success"], answer.ToString());
            // Worked number: ReceivedQty goes from 2 to 0, because the remaining inactive serial
            // must not be counted.
            Assert.Equal(0m, (decimal)Scalar("SELECT ReceivedQty FROM a_receiving_detail WHERE ReceivingDetailId = @Origin", new { amend.Origin }));
        }

        [Fact]
        public async Task Carton_amendment_sent_twice_posts_one_transfer_in_for_the_moved_serial()
        {
            var amend = await AmendCarton();
            // One client is reused so both runs are made by the same session.
            HttpClient client = await LoginAsync();

            for (int run = 0; run < 2; run++)
                Assert.True((bool)(await CallAsync(client, HttpMethod.Put, "/api/v2/dorvanix/Receiving/UpdateContainerAmendment", amend.Body))["success"]);

            // A single transaction detail row for the serial shows the second run posted no second
            // transfer-in.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_item_tran_detail WHERE ItemSerialId = @Serial", new { amend.Serial }));
        }

        [Fact]
        public async Task Tag_conversion_leaves_a_pending_serial_row_of_another_adjustment_pending()
        {
            Grant("TAG_CONVERSION", "TAG_CONVERSION_TRANSACTIONS");
            // The adjustment type is added only when missing, because the database may already
            // hold it from another run.
            if (Scalar("SELECT AdjustmentTypeId FROM a_adjustment_type WHERE Code = 'RFID Tag Conversion'") == null)
                Insert("a_adjustment_type", new { Code = "RFID Tag Conversion", Description = "RFID Tag Conversion", ApprovalLevel = 0, IsActive = 1, CreatedBy = 1 });
            long warehouseId = Warehouse(Unique("WH"));
            long serialId = Serial(Unique("SN"), Sku(Unique("SKU")), Bin(Unique("BIN"), warehouseId));
            // A separate open adjustment of type id 1 that has not been completed or approved.
            long pendingAdjustment = Insert("a_adjustment", new { WarehouseId = warehouseId, AdjustmentTypeId = 1, RefNo = Unique("ADJ"), IsActive = 1, CreatedBy = 1 });
            // The serial already has a pending row under that other adjustment.
            long pending = Insert("a_adjustment_serial", new { AdjustmentId = pendingAdjustment, LineNo = 1, ItemSerialId = serialId, IsActive = 1, CreatedBy = 1 });

            JObject answer = await CallAsync(await LoginAsync(), HttpMethod.Put, "/api/v2/dorvanix/Receiving/UpdateTagConversion", new
            {
                EpcDetails = new[] { serialId }, ItemMasterId = Sku(Unique("SKU")).Item, WarehouseId = warehouseId
            });

            Assert.True((bool)answer["success"], answer.ToString());
            // Exactly one row for the serial is completed and approved: the conversion's own row.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_adjustment_serial WHERE ItemSerialId = @serialId AND IsCompleted AND IsApproved", new { serialId }));
            // The earlier pending row must still be neither completed nor approved.
            Assert.Equal(0L, Count("SELECT COUNT(*) FROM a_adjustment_serial WHERE AdjustmentSerialId = @pending AND (IsCompleted OR IsApproved)", new { pending }));
        }

        [Fact]
        public async Task Tag_registration_with_no_approval_writes_a_stock_transaction_for_each_tag()
        {
            Grant("UTILITIES", "UTILITIES_TRANSACTIONS");
            // ApprovalLevel 0 is set when the type is created here, matching the no-approval case
            // the test name describes.
            if (Scalar("SELECT AdjustmentTypeId FROM a_adjustment_type WHERE Code = 'RFID Tag Registration'") == null)
                Insert("a_adjustment_type", new { Code = "RFID Tag Registration", Description = "RFID Tag Registration", ApprovalLevel = 0, IsActive = 1, CreatedBy = 1 });
            long warehouseId = Warehouse(Unique("WH"));
            Bin(Unique("RCV"), warehouseId, receiving: true);
            var sku = Sku(Unique("SKU"));
            // Two new EPCs that no serial row has yet.
            string first = Unique("EPC"), second = Unique("EPC");

            JObject answer = await CallAsync(await LoginAsync(), HttpMethod.Put, "/api/v2/dorvanix/Receiving/UpdateTagRegister", new
            {
                EpcDetails = new[] { first, second }, ItemMasterId = sku.Item, ItemUomId = sku.Uom, WarehouseId = warehouseId
            });

            Assert.True((bool)answer["success"], answer.ToString());
            // Both new tags must appear in transaction detail rows whose AdjustmentPlus
            // transaction has TotalQty 2, matching the two tags registered.
            Assert.Equal(2L, Count("SELECT COUNT(*) FROM a_item_tran_detail d JOIN a_item_tran t ON t.ItemTranId = d.ItemTranId JOIN a_item_serial i ON i.ItemSerialId = d.ItemSerialId " +
                "WHERE i.EncodedEPC IN (@first, @second) AND t.TranType = 'AdjustmentPlus' AND t.TotalQty = 2", new { first, second }));
        }

        [Fact]
        public async Task Summary_patch_run_twice_in_a_day_keeps_one_log_for_today_at_bin_zone_and_warehouse()
        {
            long bin = Bin(Unique("BIN"));
            // Count is used to read the bin's ZoneId for the request body.
            long zone = Count("SELECT ZoneId FROM a_bin WHERE BinId = @bin", new { bin });
            var sku = Sku(Unique("SKU"));
            Serial(Unique("SN"), sku, bin);
            HttpClient client = await LoginAsync();
            // WarehouseId here is not a local, so it is taken from a member of JobTest. The single
            // detail names the item, UoM and bin location to patch.
            var body = new { BatchSize = 5, Details = new[] { new { ItemMasterId = sku.Item, ItemUomId = sku.Uom, BinDetail = new { BinId = bin, ZoneId = zone, WarehouseId } } } };

            for (int run = 0; run < 2; run++)
                Assert.True((bool)(await CallAsync(client, HttpMethod.Post, "/api/v2/dorvanix/Data/PatchSummary", body))["success"]);

            foreach (string level in new[] { "bin", "zone", "warehouse" })
                Assert.Equal(level + " 1/1", Scalar($"SELECT CONCAT('{level} ', COUNT(*), '/', SUM(l.IsActive AND l.Date = CURDATE())) FROM a_{level}_summary s " +
                    $"JOIN a_{level}_summary_log l ON l.{level}SummaryId = s.{level}SummaryId WHERE s.ItemMasterId = @Item", new { sku.Item }));
        }
    }
}
