/*
 * Checks the receiving routes of the V2 controller and of the bridenix and jalnoto V1 controllers
 * against orders seeded row by row. Tests seed receiving orders, transfer delivery orders, or a
 * discrepancy with its serials. They then call one route, or several in a row, and assert on
 * serial bins and received flags, line quantities, order-level received flags and item
 * transactions. Some tests check isolation from a second company by using OtherCompany's
 * warehouse, item and bin, and some poll for rows that appear only after the reply.
 * ReceivingOrderFor and AssertReceived hold the one-line, one-serial case shared by the V2 and
 * bridenix receiving-order tests.
 */
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Cyrivel.Tests
{
    /// <summary>
    /// Receiving of the V2 standard controller (receiving order, delivery order, partial posting of a
    /// delivery order) and the BRIDENIX V1 receiving order.
    /// </summary>
    [Collection("Cyrivel")]
    public class V2ReceivingPiecesTests : JobTest
    {
        public V2ReceivingPiecesTests(CyrivelFactory factory) : base(factory)
        {
        }

        /// <summary>A receiving order of one line for one printed, not yet received serial; returns (ReceivingId, SerialId).</summary>
        private static (long Receiving, long Serial) ReceivingOrderFor(string serial, long warehouseId)
        {
            // Each call makes its own item, so the order's line and serial belong to no other
            // test.
            var sku = Sku(Unique("SKU"));
            // The serial starts in a fresh receiving bin, active but with no IsReceived value
            // given. Its EncodedEPC equals the serial text, which the V2 request sends as EpcNo.
            long serialId = Insert("a_item_serial", new { Serial = serial, EncodedEPC = serial, ItemMasterId = sku.Item, ItemUomId = sku.Uom, BinId = Bin(Unique("RCV"), warehouseId, receiving: true), Qty = 1, IsActive = 1, CreatedBy = 1, EntityId = 1 });
            long receiving = Insert("a_receiving", new { CompanyId, WarehouseId = warehouseId, ReceivingRefNo = Unique("PO"), IsActive = 1, CreatedBy = 1 });
            // The line asks for 1 and already has GeneratedQty 1, so its one serial is all it
            // needs to be fully received.
            long detail = Insert("a_receiving_detail", new { ReceivingId = receiving, LineNo = 1, ItemMasterId = sku.Item, ItemUomId = sku.Uom, Qty = 1, GeneratedQty = 1, IsActive = 1, CreatedBy = 1 });
            // This links the serial to the line as a printed tag. AssertReceived later checks this
            // link's own IsReceived flag.
            Insert("a_receiving_serial", new { ReceivingDetailId = detail, ItemSerialId = serialId, Qty = 1, IsActive = 1, IsPrinted = 1, CreatedBy = 1 });
            return (receiving, serialId);
        }

        /// <summary>
        /// Asserts in one query that the serial, its receiving-serial link, its line (ReceivedQty
        /// 1) and the given order are all flagged received. The joins tie all four to one chain, so
        /// a count of 1 means every level moved together.
        /// </summary>
        private static void AssertReceived(long receiving, long serialId)
        {
            Assert.Equal(1L, Count(@"SELECT COUNT(*) FROM a_item_serial s JOIN a_receiving_serial rs ON rs.ItemSerialId = s.ItemSerialId JOIN a_receiving_detail d ON d.ReceivingDetailId = rs.ReceivingDetailId
                JOIN a_receiving r ON r.ReceivingId = d.ReceivingId WHERE s.ItemSerialId = @serialId AND s.IsReceived = 1 AND rs.IsReceived = 1 AND d.ReceivedQty = 1 AND r.ReceivingId = @receiving AND r.IsReceived = 1",
                new { serialId, receiving }));
        }

        [Fact]
        public async Task V2_receiving_order_receives_the_scanned_serial_its_line_and_the_order()
        {
            Grant("Serial", "Update");
            string wh = Unique("WH"), serial = Unique("SN");
            // Only the warehouse code and the serial go in the request. The route must find the
            // order through the serial.
            var order = ReceivingOrderFor(serial, Warehouse(wh));
            HttpClient client = await LoginAsync();

            // EpcNo repeats the serial text, matching the EncodedEPC that ReceivingOrderFor
            // stored.
            JObject received = await CallAsync(client, HttpMethod.Put, "/api/v2/Receiving/UpdateReceivingOrder", new { Warehouse = new { Code = wh }, ItemSerialList = new[] { new { SerialNo = serial, EpcNo = serial } } });

            Assert.True((bool)received["success"], received.ToString());
            AssertReceived(order.Receiving, order.Serial);
        }

        [Fact]
        public async Task V2_delivery_order_receiving_moves_the_serial_to_the_receiving_staging_bin_and_receives_the_order()
        {
            Grant("Inbound", "Update");
            long from = Warehouse(Unique("WH")), to = Warehouse(Unique("WH"));
            long arrival = Bin(Unique("RCV"), to, receiving: true);
            var sku = Sku(Unique("SKU"));
            // The serial starts in an ISS bin of the source warehouse, outside the destination
            // that the request names.
            long serialId = Serial(Unique("SN"), sku, Bin(Unique("ISS"), from));
            // An already-picked picking (true) whose order and picking serial the delivery order
            // is built on.
            var picking = PickingFor(from, sku, serialId, true);
            // DeliveryOrderFor returns the delivery order's id and its delivery-order serial id.
            // The request sends the latter.
            var delivery = DeliveryOrderFor(Unique("DO"), picking.Order, sku, serialId, picking.PickingSerial);
            HttpClient client = await LoginAsync();

            // The serial is named by delivery-order serial id, item serial id and item, against
            // the destination warehouse given by id rather than code.
            JObject received = await CallAsync(client, HttpMethod.Put, "/api/v2/Receiving/UpdateDeliveryOrderReceiving", new
            {
                Warehouse = new { WarehouseId = to },
                ItemSerialList = new[] { new { DeliveryOrderSerialId = delivery.DeliveryOrderSerial, ItemSerialId = serialId, ItemMasterId = sku.Item, Qty = 1 } }
            });

            Assert.True((bool)received["success"], received.ToString());
            // Receipt moves the serial into the destination's receiving bin, sets IsReceived and
            // clears IsPicked.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_item_serial WHERE ItemSerialId = @serialId AND BinId = @arrival AND IsReceived = 1 AND IsPicked = 0", new { serialId, arrival }));
            // The delivery order, its detail (ReceivedQty 1) and its serial must all be flagged
            // received. With one line of one serial, the order completes.
            Assert.Equal(1L, Count(@"SELECT COUNT(*) FROM a_delivery_order d JOIN a_delivery_order_detail dd ON dd.DeliveryOrderId = d.DeliveryOrderId JOIN a_delivery_order_serial ds ON ds.DeliveryOrderDetailId = dd.DeliveryOrderDetailId
                WHERE d.DeliveryOrderId = @id AND d.IsReceived = 1 AND dd.ReceivedQty = 1 AND ds.IsReceived = 1", new { id = delivery.DeliveryOrder }));
        }

        /// <summary>
        /// Two refused calls: receiving the other company's delivery serial into our warehouse, and
        /// receiving ours into their warehouse. Both must fail with the same message and change
        /// nothing.
        /// </summary>
        [Fact]
        public async Task V2_delivery_order_receiving_takes_no_serial_of_another_company_nor_into_another_companys_warehouse()
        {
            Grant("Inbound", "Update");
            long from = Warehouse(Unique("WH")), to = Warehouse(Unique("WH"));
            Bin(Unique("RCV"), to, receiving: true);
            var sku = Sku(Unique("SKU"));
            long ourSerial = Serial(Unique("SN"), sku, Bin(Unique("ISS"), from));
            var ourPicking = PickingFor(from, sku, ourSerial, true);
            var ourDelivery = DeliveryOrderFor(Unique("DO"), ourPicking.Order, sku, ourSerial, ourPicking.PickingSerial);
            // OtherCompany supplies a second company with its own warehouse, item, bin and entity.
            var other = OtherCompany();
            // Their serial is received, sits in their bin, and carries their entity id.
            long theirSerial = Insert("a_item_serial", new { Serial = Unique("SN"), ItemMasterId = other.Sku.Item, ItemUomId = other.Sku.Uom, BinId = other.Bin, Qty = 1, IsActive = 1, IsReceived = 1, CreatedBy = 1, EntityId = other.Entity });
            var theirPicking = PickingFor(other.Warehouse, other.Sku, theirSerial, true);
            // Scalar runs the UPDATE. This moves the picking's order to the other company, so
            // their delivery order hangs off an order of theirs.
            Scalar("UPDATE a_order SET CompanyId = @company WHERE OrderId = @order", new { company = other.Company, order = theirPicking.Order });
            var theirDelivery = DeliveryOrderFor(Unique("DO"), theirPicking.Order, other.Sku, theirSerial, theirPicking.PickingSerial);
            HttpClient client = await LoginAsync();

            // First call: their delivery serial, received into our destination warehouse.
            JObject theirs = await CallAsync(client, HttpMethod.Put, "/api/v2/Receiving/UpdateDeliveryOrderReceiving", new
            {
                Warehouse = new { WarehouseId = to },
                ItemSerialList = new[] { new { DeliveryOrderSerialId = theirDelivery.DeliveryOrderSerial, ItemSerialId = theirSerial, ItemMasterId = other.Sku.Item, Qty = 1 } }
            });
            // Second call: our delivery serial, received into their warehouse.
            JObject intoTheirs = await CallAsync(client, HttpMethod.Put, "/api/v2/Receiving/UpdateDeliveryOrderReceiving", new
            {
                Warehouse = new { WarehouseId = other.Warehouse },
                ItemSerialList = new[] { new { DeliveryOrderSerialId = ourDelivery.DeliveryOrderSerial, ItemSerialId = ourSerial, ItemMasterId = sku.Item, Qty = 1 } }
            });

            // Both cases fail with the same not-found message, so the reply does not reveal which
            // side belongs to another company.
            Assert.Equal("Delivery serials not found!", (string)theirs["message"]);
            Assert.Equal("Delivery serials not found!", (string)intoTheirs["message"]);
            // Neither delivery-order serial may be flagged received after the two calls.
            Assert.Equal(0L, Count("SELECT COUNT(*) FROM a_delivery_order_serial WHERE DeliveryOrderSerialId IN (@a, @b) AND IsReceived = 1", new { a = theirDelivery.DeliveryOrderSerial, b = ourDelivery.DeliveryOrderSerial }));
            // Their serial must still be in their own bin.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_item_serial WHERE ItemSerialId = @theirSerial AND BinId = @bin", new { theirSerial, bin = other.Bin }));
        }

        /// <summary>
        /// A discrepancy lists a packed serial before a loose one. Scanning only the loose serial
        /// must receive it and count it in the destination's warehouse summary.
        /// </summary>
        [Fact]
        public async Task V2_discrepancy_receiving_counts_a_loose_serial_listed_after_a_packed_one_in_the_receiving_warehouse()
        {
            string to = Unique("WH"), loose = Unique("SN"), discrepancyNo = Unique("DIS");
            long from = Warehouse(Unique("WH")), toId = Warehouse(to);
            long arrival = Bin(Unique("RCV"), toId, receiving: true), transit = Bin(Unique("ISS"), from);
            var sku = Sku(Unique("SKU"));
            // The packed serial is issued and in the source's ISS bin, with no EncodedEPC.
            long packedId = Insert("a_item_serial", new { Serial = Unique("SN"), ItemMasterId = sku.Item, ItemUomId = sku.Uom, BinId = transit, Qty = 1, IsActive = 1, IsIssued = 1, CreatedBy = 1 });
            // The loose serial is the one scanned. It is also issued and in the ISS bin, with
            // EncodedEPC equal to its serial text.
            long looseId = Insert("a_item_serial", new { Serial = loose, EncodedEPC = loose, ItemMasterId = sku.Item, ItemUomId = sku.Uom, BinId = transit, Qty = 1, IsActive = 1, IsIssued = 1, CreatedBy = 1 });
            // The transfer order, its issued delivery order and the one detail of quantity 2
            // holding both serials are all built by hand.
            long order = Insert("a_order", new { CompanyId, WarehouseId = from, DestinationWarehouseId = toId, IsTransfer = 1, RefNo = Unique("TR"), IsActive = 1, CreatedBy = 1 });
            long deliveryOrder = Insert("a_delivery_order", new { OrderId = order, DeliveryRefNo = Unique("DO"), IsTransfer = 1, IsIssued = 1, IsActive = 1, CreatedBy = 1 });
            long detail = Insert("a_delivery_order_detail", new { DeliveryOrderId = deliveryOrder, ItemMasterId = sku.Item, ItemUomId = sku.Uom, Qty = 2 });
            long packing = Insert("a_packing", new { PackingSerial = Unique("PACK"), TotalPackages = 1, IsActive = 1, CreatedBy = 1 });
            // The packed serial's picking serial is flagged packed and linked to the packing.
            long packedPick = Insert("a_picking_serial", new { ItemSerialId = packedId, Qty = 1, IsActive = 1, IsPicked = 1, IsPacked = 1, PackingId = packing, CreatedBy = 1 });
            // The packed serial reaches its delivery-order serial through a packing serial
            // (PackingSerialId), with no PickingSerialId on that row.
            long packedSerial = Insert("a_delivery_order_serial", new { DeliveryOrderDetailId = detail, ItemSerialId = packedId, PackingSerialId = Insert("a_packing_serial", new { PackingId = packing, PickingSerialId = packedPick, IsActive = 1, CreatedBy = 1 }) });
            // The loose serial's delivery-order serial is linked straight to a picking serial,
            // with no packing.
            long looseSerial = Insert("a_delivery_order_serial", new { DeliveryOrderDetailId = detail, ItemSerialId = looseId, PickingSerialId = Insert("a_picking_serial", new { ItemSerialId = looseId, Qty = 1, IsActive = 1, IsPicked = 1, CreatedBy = 1 }) });
            // The discrepancy is raised at the destination against the delivery order, with one
            // detail of DiscrepancyQty 2 for its line.
            long discrepancy = Insert("a_discrepancy", new { CompanyId, WarehouseId = toId, DeliveryOrderId = deliveryOrder, DiscrepancyRefNo = discrepancyNo, IsActive = 1, CreatedBy = 1 });
            long discrepancyDetail = Insert("a_discrepancy_detail", new { DiscrepancyId = discrepancy, DeliveryOrderDetailId = detail, DiscrepancyQty = 2, IsActive = 1, CreatedBy = 1 });
            // Packed first, then loose, so the loose serial is not the first discrepancy serial
            // the route meets.
            foreach (long deliverySerial in new[] { packedSerial, looseSerial })
                Insert("a_discrepancy_serial", new { DiscrepancyDetailId = discrepancyDetail, DeliveryOrderSerialId = deliverySerial, Qty = 1, IsActive = 1, CreatedBy = 1 });
            HttpClient client = await LoginAsync();

            // Only the loose serial is scanned, by serial number and discrepancy reference, at the
            // destination given by code.
            JObject received = await CallAsync(client, HttpMethod.Put, "/api/v2/Receiving/UpdateDiscrepancyOrderReceiving", new { Warehouse = new { Code = to }, ItemSerialList = new[] { new { SerialNo = loose, OrderNo = discrepancyNo } } });

            Assert.True((bool)received["success"], received.ToString());
            // The loose serial is received into the destination's receiving bin.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_item_serial WHERE ItemSerialId = @looseId AND BinId = @arrival AND IsReceived = 1", new { looseId, arrival }));
            // The summary row for the destination and item must show Count 1, so only the scanned
            // serial was counted.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_warehouse_summary WHERE WarehouseId = @toId AND ItemMasterId = @item AND Count = 1", new { toId, item = sku.Item }));
        }

        [Fact]
        public async Task Partial_posting_receives_only_the_scanned_serial_of_a_transfer_with_its_transfer_transaction()
        {
            long from = Warehouse(Unique("WH")), to = Warehouse(Unique("WH"));
            long arrival = Bin(Unique("RCV"), to, receiving: true);
            var sku = Sku(Unique("SKU"));
            long transit = Bin(Unique("ISS"), from);
            // Both serials start in the source's transit (ISS) bin, and only the first will be
            // posted.
            long first = Serial(Unique("SN"), sku, transit), second = Serial(Unique("SN"), sku, transit);
            // The transfer order, issued delivery order and a detail of quantity 2 are built by
            // hand. Each serial gets its own picking serial and delivery-order serial on that
            // detail.
            long order = Insert("a_order", new { CompanyId, WarehouseId = from, DestinationWarehouseId = to, IsTransfer = 1, RefNo = Unique("TR"), IsActive = 1, CreatedBy = 1 });
            long deliveryOrder = Insert("a_delivery_order", new { OrderId = order, DeliveryRefNo = Unique("DO"), IsTransfer = 1, IsIssued = 1, IsActive = 1, CreatedBy = 1 });
            long detail = Insert("a_delivery_order_detail", new { DeliveryOrderId = deliveryOrder, ItemMasterId = sku.Item, ItemUomId = sku.Uom, Qty = 2 });
            foreach (long serialId in new[] { first, second })
                Insert("a_delivery_order_serial", new { DeliveryOrderDetailId = detail, ItemSerialId = serialId,
                    PickingSerialId = Insert("a_picking_serial", new { ItemSerialId = serialId, Qty = 1, IsActive = 1, IsPicked = 1, CreatedBy = 1 }) });
            string postingNo = Unique("RN");
            HttpClient client = await LoginAsync();

            // Sent with PostAsync and Json rather than CallAsync, so only the HTTP status is
            // checked and the body text serves as the failure message. CyrivelReceivingNumber
            // becomes the TransactionId of the item transaction checked last.
            HttpResponseMessage posted = await client.PostAsync("/api/v2/Receiving/PartiallyPostDeliveryOrder", Json(new
            {
                Warehouse = new { WarehouseId = to, CompanyId },
                Receiving = new { CyrivelReceivingNumber = postingNo, ReceivedBy = "admin", ReceivingBinId = arrival },
                ItemSerialList = new[] { new { ItemSerialId = first, OrderId = deliveryOrder, ItemMasterId = sku.Item, BinId = arrival, Qty = 1 } }
            }));

            Assert.True(posted.IsSuccessStatusCode, await posted.Content.ReadAsStringAsync());
            // The posted serial moves into the receiving bin and is received.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_item_serial WHERE ItemSerialId = @first AND BinId = @arrival AND IsReceived = 1", new { first, arrival }));
            // The unposted serial stays in the transit bin.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_item_serial WHERE ItemSerialId = @second AND BinId = @transit", new { second, transit }));
            // The delivery order stays unreceived while its detail shows 1 of 2 received.
            Assert.Equal(1L, Count(@"SELECT COUNT(*) FROM a_delivery_order d JOIN a_delivery_order_detail dd ON dd.DeliveryOrderId = d.DeliveryOrderId
                WHERE d.DeliveryOrderId = @deliveryOrder AND d.IsReceived = 0 AND dd.ReceivedQty = 1", new { deliveryOrder }));
            // One WAREHOUSE_TRANSFER_RECEIVE transaction, keyed by the posting number, must run
            // from the transit bin to the receiving bin for the first serial alone.
            Assert.Equal(1L, Count(@"SELECT COUNT(*) FROM a_item_tran t JOIN a_item_tran_detail td ON td.ItemTranId = t.ItemTranId
                WHERE t.TransactionId = @postingNo AND t.TranType = 'WAREHOUSE_TRANSFER_RECEIVE' AND t.OriginBinId = @transit AND t.DestinationBinId = @arrival AND td.ItemSerialId = @first", new { postingNo, transit, arrival, first }));
        }

        [Fact]
        public async Task V2_receiving_in_batches_adds_each_batch_to_its_line_and_receives_the_order_only_when_every_line_is()
        {
            Grant("Receiving", "View");
            long warehouseId = Warehouse(Unique("WH"));
            long staging = Bin(Unique("RCV"), warehouseId, receiving: true);
            var sku = Sku(Unique("SKU"));
            long receiving = Insert("a_receiving", new { CompanyId, WarehouseId = warehouseId, ReceivingRefNo = Unique("PO"), IsActive = 1, CreatedBy = 1 });
            long first = Insert("a_receiving_detail", new { ReceivingId = receiving, LineNo = 1, ItemMasterId = sku.Item, ItemUomId = sku.Uom, Qty = 2, GeneratedQty = 2, IsActive = 1, CreatedBy = 1 });
            long second = Insert("a_receiving_detail", new { ReceivingId = receiving, LineNo = 2, ItemMasterId = sku.Item, ItemUomId = sku.Uom, Qty = 1, GeneratedQty = 1, IsActive = 1, CreatedBy = 1 });
            var serials = new[] { first, first, second }.Select(detail =>
            {
                long serialId = Insert("a_item_serial", new { Serial = Unique("SN"), ItemMasterId = sku.Item, ItemUomId = sku.Uom, BinId = staging, Qty = 1, IsActive = 1, CreatedBy = 1, EntityId = 1 });
                Insert("a_receiving_serial", new { ReceivingDetailId = detail, ItemSerialId = serialId, Qty = 1, IsActive = 1, IsPrinted = 1, CreatedBy = 1 });
                return serialId;
            }).ToArray();
            HttpClient client = await LoginAsync();
            // Parameters for the state query: the order and its first line.
            var open = new { receiving, first };
            const string state = "SELECT COUNT(*) FROM a_receiving r JOIN a_receiving_detail d ON d.ReceivingId = r.ReceivingId WHERE r.ReceivingId = @receiving AND d.ReceivingDetailId = @first AND d.ReceivedQty = 2 AND r.IsReceived = ";

            foreach (long serialId in serials.Take(2))
                Assert.True((bool)(await CallAsync(client, HttpMethod.Post, "/api/v2/Receiving/UpdateReceivingOrderOld", new { IsReceiving = true, ItemSerialList = new[] { new { ItemSerialId = serialId } } }))["success"]);
            Assert.Equal(1L, Count(state + "0", open));

            Assert.True((bool)(await CallAsync(client, HttpMethod.Post, "/api/v2/Receiving/UpdateReceivingOrderOld", new { IsReceiving = true, ItemSerialList = new[] { new { ItemSerialId = serials[2] } } }))["success"]);
            Assert.Equal(1L, Count(state + "1", open));
        }

        [Fact]
        public async Task V2_pairing_receives_the_order_once_its_lines_are_paired_and_unpairing_takes_the_received_flag_back()
        {
            Grant("Receiving", "View");
            long warehouseId = Warehouse(Unique("WH"));
            Bin(Unique("RCV"), warehouseId, receiving: true);
            var sku = Sku(Unique("SKU"));
            HttpClient client = await LoginAsync();
            // Count returns the order's IsReceived flag here, not a row count, so it is compared
            // with 1 or 0.
            const string received = "SELECT IsReceived FROM a_receiving WHERE ReceivingId = @receiving";
            // The first order has no generated tags; the second has its tag generated before pairing.
            foreach (int generated in new[] { 0, 1 })
            {
                long receiving = Insert("a_receiving", new { CompanyId, WarehouseId = warehouseId, ReceivingRefNo = Unique("PO"), IsActive = 1, CreatedBy = 1 });
                long detail = Insert("a_receiving_detail", new { ReceivingId = receiving, LineNo = 1, ItemMasterId = sku.Item, ItemUomId = sku.Uom, Qty = 1, GeneratedQty = generated, IsActive = 1, CreatedBy = 1 });
                string serial = Unique("SN");
                // One scan object serves the pairing call and, on the second pass, the unpairing
                // call. DetailId ties it to the line.
                var scan = new { SerialNo = serial, Qty = 1, ItemMasterId = sku.Item, ItemUomId = sku.Uom, DetailId = detail };

                // IsPairing = true pairs the new serial number onto the order's single line.
                JObject paired = await CallAsync(client, HttpMethod.Post, "/api/v2/Receiving/UpdateReceivingOrderOld", new { IsPairing = true, Warehouse = new { WarehouseId = warehouseId }, OrderId = receiving, ItemSerialList = new[] { scan } });
                Assert.True((bool)paired["success"], paired.ToString());
                // With its one line of quantity 1 paired, the order must be received on both
                // passes.
                Assert.Equal(1L, Count(received, new { receiving }));

                if (generated == 1)
                {
                    // The same request without IsPairing undoes the pairing. It is only sent on
                    // the pass whose line had GeneratedQty 1.
                    JObject unpaired = await CallAsync(client, HttpMethod.Post, "/api/v2/Receiving/UpdateReceivingOrderOld", new { Warehouse = new { WarehouseId = warehouseId }, OrderId = receiving, ItemSerialList = new[] { scan } });
                    Assert.True((bool)unpaired["success"], unpaired.ToString());
                    // Unpairing must take the order's received flag back to 0.
                    Assert.Equal(0L, Count(received, new { receiving }));
                }
            }
        }

        [Fact]
        public async Task V2_delivery_order_receiving_keeps_an_order_open_while_a_line_has_no_serial_yet_and_records_the_bin_it_came_from()
        {
            Grant("DeliveryOrder", "Update");
            Grant("Inbound", "Update");
            long from = Warehouse(Unique("WH")), to = Warehouse(Unique("WH"));
            long arrival = Bin(Unique("RCV"), to, receiving: true), issuing = Bin(Unique("ISS"), from);
            var sku = Sku(Unique("SKU"));
            HttpClient client = await LoginAsync();
            // The same case runs against the old and the current route. Each pass seeds its own
            // serial, picking and delivery order, so the two runs do not share rows.
            foreach (string route in new[] { "UpdateDeliveryOrderReceivingOld", "UpdateDeliveryOrderReceiving" })
            {
                long serialId = Serial(Unique("SN"), sku, issuing);
                var picking = PickingFor(from, sku, serialId, true);
                var delivery = DeliveryOrderFor(Unique("DO"), picking.Order, sku, serialId, picking.PickingSerial);
                // A second detail line with no serial at all. After receiving the one serial, the
                // order still has a line at 0.
                Insert("a_delivery_order_detail", new { DeliveryOrderId = delivery.DeliveryOrder, ItemMasterId = sku.Item, ItemUomId = sku.Uom, Qty = 1 });

                JObject received = await CallAsync(client, HttpMethod.Put, "/api/v2/Receiving/" + route, new
                {
                    Warehouse = new { WarehouseId = to },
                    ItemSerialList = new[] { new { DeliveryOrderSerialId = delivery.DeliveryOrderSerial, ItemSerialId = serialId, ItemMasterId = sku.Item, Qty = 1 } }
                });

                Assert.True((bool)received["success"], route + received);
                // The serial reaches the destination's receiving bin on both routes.
                Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_item_serial WHERE ItemSerialId = @serialId AND BinId = @arrival AND IsReceived = 1", new { serialId, arrival }));
                // Count returns IsReceived here. 0 means the order stays open because of the empty
                // line.
                Assert.Equal(0L, Count("SELECT IsReceived FROM a_delivery_order WHERE DeliveryOrderId = @id", new { id = delivery.DeliveryOrder }));
                // Exactly one detail, the one with the serial, shows ReceivedQty 1.
                Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_delivery_order_detail WHERE DeliveryOrderId = @id AND ReceivedQty = 1", new { id = delivery.DeliveryOrder }));
                // The second route writes its transaction in the background.
                const string moved = "SELECT COUNT(*) FROM a_item_tran t JOIN a_item_tran_detail td ON td.ItemTranId = t.ItemTranId WHERE td.ItemSerialId = @serialId AND t.OriginBinId = @issuing AND t.DestinationBinId = @arrival";
                // The loop condition re-runs the query on each pass, up to 100 tries 100 ms apart
                // (about 10 seconds), and stops once a row exists. The Count after it then
                // requires exactly one transaction from the issuing bin to the receiving bin.
                for (int i = 0; i < 100 && Count(moved, new { serialId, issuing, arrival }) == 0; i++)
                    await Task.Delay(100);
                Assert.Equal(1L, Count(moved, new { serialId, issuing, arrival }));
            }
        }

        [Fact]
        public async Task V2_putaway_order_list_shows_an_order_of_two_lines_once()
        {
            Grant("INBOUND", "READ");
            long warehouseId = Warehouse(Unique("WH"));
            var sku = Sku(Unique("SKU"));
            long receiving = Insert("a_receiving", new { CompanyId, WarehouseId = warehouseId, ReceivingRefNo = Unique("PO"), IsActive = 1, CreatedBy = 1 });
            // Two lines of the same order, each received 1 of 2. A listing built per line would
            // show this order twice.
            foreach (int line in new[] { 1, 2 })
                Insert("a_receiving_detail", new { ReceivingId = receiving, LineNo = line, ItemMasterId = sku.Item, ItemUomId = sku.Uom, Qty = 2, ReceivedQty = 1, IsActive = 1, CreatedBy = 1 });
            HttpClient client = await LoginAsync();

            // IsReceiving=false asks for the putaway list of the warehouse rather than the
            // receiving list.
            JObject orders = await CallAsync(client, HttpMethod.Get, $"/api/v2/Receiving/GetAllReceivingOrdersByLoc?WarehouseId={warehouseId}&IsReceiving=false");

            Assert.True((bool)orders["success"], orders.ToString());
            // Comparing the sequence with the single id fails on a duplicated entry as well as on
            // a missing one.
            Assert.Equal(new[] { receiving }, orders["orders"].Select(x => (long)x["orderId"]));
        }

        [Fact]
        public async Task V2_receiving_order_details_carry_every_barcode_of_the_item()
        {
            Grant("Receiving", "V");
            long warehouseId = Warehouse(Unique("WH"));
            var sku = Sku(Unique("SKU"));
            // Two barcodes are mapped to the item and its unit, so the details must carry both.
            string[] barcodes = { Unique("BC"), Unique("BC") };
            foreach (string barcode in barcodes)
                Insert("a_sku_barcode_map", new { ItemMasterId = sku.Item, ItemUomId = sku.Uom, Barcode = barcode, CreatedBy = 1 });
            long receiving = Insert("a_receiving", new { CompanyId, WarehouseId = warehouseId, ReceivingRefNo = Unique("PO"), IsActive = 1, CreatedBy = 1 });
            long detail = Insert("a_receiving_detail", new { ReceivingId = receiving, LineNo = 1, ItemMasterId = sku.Item, ItemUomId = sku.Uom, Qty = 2, IsActive = 1, CreatedBy = 1 });
            HttpClient client = await LoginAsync();

            // Orders and Details are sent as id strings, one by order id and one by detail id.
            JObject byOrder = await CallAsync(client, HttpMethod.Put, "/api/v2/Receiving/GetMultiReceivingOrderDetails", new { Orders = receiving.ToString() });
            JObject byDetail = await CallAsync(client, HttpMethod.Put, "/api/v2/Receiving/GetReceivingOrderDetailsBySku", new { Details = detail.ToString() });

            // Both routes must return a single detail whose skuMapList holds both barcodes.
            // Sorting both sides makes the check independent of order.
            foreach (JObject found in new[] { byOrder, byDetail })
            {
                Assert.True((bool)found["success"], found.ToString());
                Assert.Equal(barcodes.OrderBy(x => x), found["details"].Single()["skuMapList"].Select(x => (string)x).OrderBy(x => x));
            }
        }

        [Fact]
        public async Task V2_receiving_order_serials_list_the_received_serials_still_to_put_away()
        {
            Grant("INBOUND", "READ");
            long warehouseId = Warehouse(Unique("WH"));
            long staging = Bin(Unique("RCV"), warehouseId, receiving: true);
            var sku = Sku(Unique("SKU"));
            // A brand is created under CompanyId and set on the item before listing.
            long brand = Insert("a_item_brand", new { CompanyId, Code = Unique("BR"), Description = "brand", IsActive = 1, CreatedBy = 1 });
            Scalar("UPDATE a_item_master SET ItemBrandId = @brand WHERE ItemMasterId = @item", new { brand, item = sku.Item });
            long receiving = Insert("a_receiving", new { CompanyId, WarehouseId = warehouseId, ReceivingRefNo = Unique("PO"), IsActive = 1, CreatedBy = 1 });
            long detail = Insert("a_receiving_detail", new { ReceivingId = receiving, LineNo = 1, ItemMasterId = sku.Item, ItemUomId = sku.Uom, Qty = 2, ReceivedQty = 1, IsActive = 1, CreatedBy = 1 });
            string received = Unique("SN");
            // One received and one unreceived serial on the same line, with the flag set on both
            // the serial and its receiving link. Only the received one should come back.
            foreach (var (serial, isReceived) in new[] { (received, 1), (Unique("SN"), 0) })
            {
                long serialId = Insert("a_item_serial", new { Serial = serial, EncodedEPC = serial, ItemMasterId = sku.Item, ItemUomId = sku.Uom, BinId = staging, Qty = 1, IsActive = 1, IsReceived = isReceived, CreatedBy = 1, EntityId = 1 });
                Insert("a_receiving_serial", new { ReceivingDetailId = detail, ItemSerialId = serialId, Qty = 1, IsActive = 1, IsPrinted = 1, IsReceived = isReceived, CreatedBy = 1 });
            }
            HttpClient client = await LoginAsync();

            // IsReceived = true asks for the received serials of the listed order.
            JObject serials = await CallAsync(client, HttpMethod.Put, "/api/v2/Receiving/GetMultiReceivingOrderSerials", new { Orders = receiving.ToString(), IsReceived = true });

            Assert.True((bool)serials["success"], serials.ToString());
            // Exactly the received serial's number must come back, with the unreceived one left
            // out.
            Assert.Equal(new[] { received }, serials["serialNos"].Select(x => (string)x["serialNo"]));
        }

        [Fact]
        public async Task Bridenix_receiving_order_receives_the_scanned_serial_its_line_and_the_order()
        {
            Grant("Receiving", "Update");
            string wh = Unique("WH"), serial = Unique("SN");
            var order = ReceivingOrderFor(serial, Warehouse(wh));
            HttpClient client = await LoginAsync();

            // Unlike the V2 route, only the serial number is sent, with no EpcNo.
            JObject received = await CallAsync(client, HttpMethod.Put, "/api/v1/bridenix/Receiving/UpdateReceivingOrder", new { Warehouse = new { Code = wh }, ItemSerialList = new[] { new { SerialNo = serial } } });

            Assert.True((bool)received["success"], received.ToString());
            AssertReceived(order.Receiving, order.Serial);
        }
        [Fact]
        public async Task Bridenix_pairing_makes_the_scanned_serials_on_the_order_line_and_receives_the_order_once_all_are_made()
        {
            Grant("Receiving", "Update");
            string wh = Unique("WH"), code = Unique("SKU"), first = Unique("SN"), second = Unique("SN"), orderNo = Unique("PO");
            long warehouseId = Warehouse(wh);
            long staging = Bin(Unique("RCV"), warehouseId, receiving: true);
            var sku = Sku(code);
            long receiving = Insert("a_receiving", new { CompanyId, WarehouseId = warehouseId, ReceivingRefNo = orderNo, IsActive = 1, CreatedBy = 1 });
            // One line of quantity 2 with no GeneratedQty given. Pairing two serials must bring it
            // to 2.
            long detail = Insert("a_receiving_detail", new { ReceivingId = receiving, LineNo = 1, ItemMasterId = sku.Item, ItemUomId = sku.Uom, Qty = 2, IsActive = 1, CreatedBy = 1 });
            HttpClient client = await LoginAsync();

            // The order is named by reference and the line by item code and the PCS unit code.
            // Both serial numbers go in one request.
            JObject paired = await CallAsync(client, HttpMethod.Put, "/api/v1/bridenix/Receiving/UpdateReceivingOrder", new
            {
                Warehouse = new { Code = wh }, IsPairing = true, OrderNo = orderNo, ReceivingDetail = new { ItemMasterCode = code, ItemUomCode = "PCS" },
                ItemSerialList = new[] { new { SerialNo = first, Qty = 1 }, new { SerialNo = second, Qty = 1 } }
            });

            Assert.True((bool)paired["success"], paired.ToString());
            // Both new serials must exist, be linked to the line, sit in the staging bin, and be
            // received at both the serial and link level.
            Assert.Equal(2L, Count(@"SELECT COUNT(*) FROM a_item_serial s JOIN a_receiving_serial rs ON rs.ItemSerialId = s.ItemSerialId
                WHERE rs.ReceivingDetailId = @detail AND s.Serial IN (@first, @second) AND s.BinId = @staging AND s.IsReceived = 1 AND rs.IsReceived = 1", new { detail, first, second, staging }));
            // GeneratedQty 2 fills the line, so the order is received.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_receiving r JOIN a_receiving_detail d ON d.ReceivingId = r.ReceivingId WHERE r.ReceivingId = @receiving AND r.IsReceived = 1 AND d.GeneratedQty = 2", new { receiving }));
        }

        [Fact]
        public async Task Bridenix_pairing_of_an_item_the_order_has_no_line_for_fails_and_makes_no_serial()
        {
            Grant("Receiving", "Update");
            string wh = Unique("WH"), code = Unique("SKU"), serial = Unique("SN"), orderNo = Unique("PO");
            long warehouseId = Warehouse(wh);
            Bin(Unique("RCV"), warehouseId, receiving: true);
            // The scanned code is a real item, so the failure can only come from the order having
            // no line for it.
            Sku(code);
            var other = Sku(Unique("SKU"));
            long receiving = Insert("a_receiving", new { CompanyId, WarehouseId = warehouseId, ReceivingRefNo = orderNo, IsActive = 1, CreatedBy = 1 });
            // The order's only line is for a different item.
            Insert("a_receiving_detail", new { ReceivingId = receiving, LineNo = 1, ItemMasterId = other.Item, ItemUomId = other.Uom, Qty = 1, IsActive = 1, CreatedBy = 1 });
            HttpClient client = await LoginAsync();

            JObject paired = await CallAsync(client, HttpMethod.Put, "/api/v1/bridenix/Receiving/UpdateReceivingOrder", new
            {
                Warehouse = new { Code = wh }, IsPairing = true, OrderNo = orderNo, ReceivingDetail = new { ItemMasterCode = code, ItemUomCode = "PCS" },
                ItemSerialList = new[] { new { SerialNo = serial, Qty = 1 } }
            });

            Assert.False((bool)paired["success"], paired.ToString());
            // No serial row with that number may exist afterwards, not even one unlinked from any
            // order.
            Assert.Equal(0L, Count("SELECT COUNT(*) FROM a_item_serial WHERE Serial = @serial", new { serial }));
        }

        /// <summary>
        /// Three pairing calls against the jalnoto route. One uses the other company's warehouse,
        /// one uses their order, and one is wholly ours. Only the last may succeed.
        /// </summary>
        [Fact]
        public async Task Jalnoto_pairing_takes_no_warehouse_order_or_item_of_another_company()
        {
            Grant("RECEIVING", "ADD");
            string wh = Unique("WH"), lone = Unique("SKU"), orderNo = Unique("PO"), theirOrderNo = Unique("PO");
            long warehouseId = Warehouse(wh), staging = Bin(Unique("RCV"), warehouseId, receiving: true);
            var other = OtherCompany();
            // Their warehouse code is read back for use in a request and in the expected message.
            string theirWh = (string)Scalar("SELECT Code FROM a_warehouse WHERE WarehouseId = @w", new { w = other.Warehouse });
            // Our item is created with the same code as their item, so the item code alone cannot
            // tell the companies apart.
            string code = (string)Scalar("SELECT Code FROM a_item_master WHERE ItemMasterId = @i", new { i = other.Sku.Item });
            var sku = Sku(code);
            var loneSku = Sku(lone);
            long ours = Insert("a_receiving", new { CompanyId, WarehouseId = warehouseId, ReceivingRefNo = orderNo, IsActive = 1, CreatedBy = 1 });
            long ourLine = Insert("a_receiving_detail", new { ReceivingId = ours, LineNo = 1, ItemMasterId = sku.Item, ItemUomId = sku.Uom, Qty = 1, IsActive = 1, CreatedBy = 1 });
            Insert("a_receiving_detail", new { ReceivingId = ours, LineNo = 2, ItemMasterId = loneSku.Item, ItemUomId = loneSku.Uom, Qty = 1, IsActive = 1, CreatedBy = 1 });
            long theirs = Insert("a_receiving", new { CompanyId = other.Company, WarehouseId = other.Warehouse, ReceivingRefNo = theirOrderNo, IsActive = 1, CreatedBy = 1 });
            Insert("a_receiving_detail", new { ReceivingId = theirs, LineNo = 1, ItemMasterId = other.Sku.Item, ItemUomId = other.Sku.Uom, Qty = 1, IsActive = 1, CreatedBy = 1 });
            string intoTheirWarehouse = Unique("SN"), ontoTheirOrder = Unique("SN"), ourSerial = Unique("SN");
            HttpClient client = await LoginAsync();
            // A local function that sends one pairing with the given warehouse code, order
            // reference, item code and serial number, always as unit PCS with Qty 1.
            Task<JObject> Pair(string warehouse, string order, string item, string serial) => CallAsync(client, HttpMethod.Put, "/api/v1/jalnoto/Receiving/UpdateReceivingOrder_Old", new
            {
                Warehouse = new { Code = warehouse }, IsPairing = true, OrderNo = order, ReceivingDetail = new { ItemMasterCode = item, ItemUomCode = "PCS" },
                ItemSerialList = new[] { new { SerialNo = serial, Qty = 1 } }
            });

            // Our order and our lone item, but their warehouse.
            JObject theirWarehouse = await Pair(theirWh, orderNo, lone, intoTheirWarehouse);
            // Our warehouse and the shared item code, but their order.
            JObject theirOrder = await Pair(wh, theirOrderNo, code, ontoTheirOrder);
            // Everything ours, so this call must succeed.
            JObject paired = await Pair(wh, orderNo, code, ourSerial);

            // Each refusal names the code that was not found for this company.
            Assert.Equal("Warehouse: " + theirWh + " not found", (string)theirWarehouse["message"]);
            Assert.Equal("Receiving order: " + theirOrderNo + " not found", (string)theirOrder["message"]);
            Assert.True((bool)paired["success"], paired.ToString());
            // Neither refused call may have made a serial.
            Assert.Equal(0L, Count("SELECT COUNT(*) FROM a_item_serial WHERE Serial IN (@intoTheirWarehouse, @ontoTheirOrder)", new { intoTheirWarehouse, ontoTheirOrder }));
            Assert.Equal(1L, Count(@"SELECT COUNT(*) FROM a_item_serial s JOIN a_receiving_serial rs ON rs.ItemSerialId = s.ItemSerialId
                WHERE rs.ReceivingDetailId = @ourLine AND s.Serial = @ourSerial AND s.ItemMasterId = @item AND s.BinId = @staging AND rs.IsReceived = 1", new { ourLine, ourSerial, item = sku.Item, staging }));
        }

        [Fact]
        public async Task Bridenix_transfer_putaway_of_a_serial_on_no_delivery_order_fails_and_leaves_the_serial_in_its_bin()
        {
            Grant("Receiving", "AppAccess");
            string wh = Unique("WH"), serial = Unique("SN"), target = Unique("BIN");
            long warehouseId = Warehouse(wh), staging = Bin(Unique("RCV"), warehouseId, receiving: true);
            Bin(target, warehouseId);
            // The serial starts in the staging bin, which it must not leave.
            long serialId = Serial(serial, Sku(Unique("SKU")), staging);
            HttpClient client = await LoginAsync();

            // The order number is fresh, so no delivery order has it and the serial is on none.
            JObject putaway = await CallAsync(client, HttpMethod.Put, "/api/v1/bridenix/Receiving/UpdateDeliveryOrderSerialBin", new
            {
                Warehouse = new { Code = wh }, BinCode = target, ItemSerialList = new[] { new { SerialNo = serial, OrderNo = Unique("DO") } }
            });

            Assert.False((bool)putaway["success"], putaway.ToString());
            // The failed putaway must leave the serial in its staging bin rather than moving it to
            // the target.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_item_serial WHERE ItemSerialId = @serialId AND BinId = @staging", new { serialId, staging }));
        }
    }
}
