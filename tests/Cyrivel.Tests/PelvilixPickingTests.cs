/*
 * Drives the picking routes over HTTP against a real database. Each test seeds warehouses, bins,
 * items, serials, orders and pickings with direct inserts, then logs in and calls one route. It
 * then checks the JSON `success` flag and counts the rows the job left behind with SQL. Several
 * tests loop over the standard, valrito and pelvilix route prefixes with the same seeded data, so
 * every prefix must give the same answer. Most stock checks follow one arithmetic: a serial seeded
 * with 5 that has 2 picked must be left with 3.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Cyrivel.Tests
{
    /// <summary>The V2 Pelvilix picking jobs (api/v2/pelvilix/Picking).</summary>
    [Collection("Cyrivel")]
    public class PelvilixPickingTests : JobTest
    {
        public PelvilixPickingTests(CyrivelFactory factory) : base(factory)
        {
        }

        [Fact]
        public async Task Update_picking_order_picks_the_scanned_serial_onto_its_line_and_completes_the_picking_and_order()
        {
            // The right is granted before `LoginAsync`, so the session is opened only after the
            // right exists; granting it after the login would come too late for this client.
            Grant("Order", "Update");
            long warehouseId = Warehouse(Unique("WH"));
            // An issuance bin is seeded in the same warehouse as the stock bin. Its id is not kept
            // because no assert reads it; only its presence is needed.
            Bin(Unique("ISS"), warehouseId, issuance: true);
            long bin = Bin(Unique("BIN"), warehouseId);
            var sku = Sku(Unique("SKU"));
            string serial = Unique("SN");
            // The serial holds 5 in the stock bin and carries its serial text as its encoded EPC
            // too. Picking 2 from it must leave 3, which is checked further down.
            long serialId = Insert("a_item_serial", new { Serial = serial, EncodedEPC = serial, ItemMasterId = sku.Item, ItemUomId = sku.Uom, BinId = bin, Qty = 5, IsActive = 1, IsReceived = 1, CreatedBy = 1, EntityId = 1 });
            // The order is seeded already reserved, and its single line reserves 2 of its 2, so
            // the pick starts from a fully reserved order.
            long order = Insert("a_order", new { CompanyId, WarehouseId = warehouseId, RefNo = Unique("SO"), IsActive = 1, IsReserved = 1, CreatedBy = 1 });
            long orderDetail = Insert("a_order_detail", new { OrderId = order, LineNo = 1, ItemMasterId = sku.Item, ItemUomId = sku.Uom, Qty = 2, ReservedQty = 2, IsActive = 1, CreatedBy = 1 });
            // The picking and its one detail ask for the same 2 units as the order line, so a
            // single scan of 2 can complete the line, the picking and the order together.
            long picking = Insert("a_picking", new { WarehouseId = warehouseId, OrderId = order, RefNo = Unique("PK"), IsActive = 1, CreatedBy = 1 });
            long pickingDetail = Insert("a_picking_detail", new { PickingId = picking, OrderDetailId = orderDetail, Qty = 2, IsActive = 1, CreatedBy = 1 });
            HttpClient client = await LoginAsync();

            // `OrderId` carries the picking id, not the order id. With `IsSerial` false, each
            // entry names the serial by text and ties it to the picking detail through `DetailId`.
            JObject picked = await CallAsync(client, HttpMethod.Post, "/api/v2/pelvilix/Picking/UpdatePickingOrder", new
            {
                IsSerial = false,
                OrderId = picking,
                Warehouse = new { WarehouseId = warehouseId },
                ItemSerialList = new[] { new { SerialNo = serial, Qty = 2, DetailId = pickingDetail, IsRfid = false } }
            });

            Assert.True((bool)picked["success"], picked.ToString());
            // This records one picking-serial row for exactly this serial and detail, with
            // quantity 2, flagged as picked and active.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_picking_serial WHERE PickingDetailId = @pickingDetail AND ItemSerialId = @serialId AND Qty = 2 AND IsPicked = 1 AND IsActive = 1", new { pickingDetail, serialId }));
            // The serial's stock drops by the picked amount: 5 − 2 = 3.
            Assert.Equal(3m, (decimal)Scalar("SELECT Qty FROM a_item_serial WHERE ItemSerialId = @serialId", new { serialId }));
            // Picked and issued quantities both reach 2 in one call, so the pick also issues the
            // line.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_picking_detail WHERE PickingDetailId = @pickingDetail AND PickedQty = 2 AND IssuedQty = 2", new { pickingDetail }));
            // Once its only detail is full, the picking is marked both picked and issued.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_picking WHERE PickingId = @picking AND IsPicked = 1 AND IsIssued = 1", new { picking }));
            // The join reaches the order through its line, so the order must be issued and its
            // line must show 2 picked.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_order o JOIN a_order_detail d ON d.OrderId = o.OrderId WHERE o.OrderId = @order AND o.IsIssued = 1 AND d.PickedQty = 2", new { order }));
        }

        [Fact]
        public async Task V2_standard_and_pelvilix_create_shipment_order_save_the_order_with_its_lines_and_answer_success()
        {
            // Both rights are granted because the same client calls both routes in the loop.
            Grant("Picking", "Read");
            Grant("Order", "Create");
            // The request names the warehouse and both items only by code, so just the codes are
            // kept. The warehouse id is kept only for the final query.
            string wh = Unique("WH"), first = Unique("SKU"), second = Unique("SKU");
            long warehouseId = Warehouse(wh);
            Sku(first);
            Sku(second);
            HttpClient client = await LoginAsync();

            // Each route gets a fresh order number, so the count inside the loop sees only the
            // order that this route created.
            foreach (string route in new[] { "/api/v2/Picking/CreateShipmentOrder", "/api/v2/pelvilix/Picking/CreateShipmentOrder" })
            {
                string orderNo = Unique("SO");
                // Two detail entries, for 2 and for 1, with the unit given as the code `PCS`.
                JObject created = await CallAsync(client, HttpMethod.Post, route, new
                {
                    OrderNo = orderNo,
                    Warehouse = new { Code = wh },
                    OrderDetails = new[] { new { ItemMasterCode = first, ItemUomCode = "PCS", OrderQty = 2 }, new { ItemMasterCode = second, ItemUomCode = "PCS", OrderQty = 1 } }
                });

                Assert.True((bool)created["success"], route + ": " + created);
                // Two rows are expected: one order in the right warehouse, joined to lines
                // numbered 1 and 2 in the order the details were sent.
                Assert.Equal(2L, Count("SELECT COUNT(*) FROM a_order o JOIN a_order_detail d ON d.OrderId = o.OrderId WHERE o.RefNo = @orderNo AND o.WarehouseId = @warehouseId AND d.LineNo IN (1, 2)", new { orderNo, warehouseId }));
            }
        }

        [Fact]
        public async Task Transfer_picking_v2_registers_the_new_serial_and_issues_it_on_a_transfer_order_picking_and_delivery_order()
        {
            Grant("Transfer", "Post");
            // Two separate warehouses act as the source and the destination; the bin sits in the
            // source warehouse.
            long fromId = Warehouse(Unique("WH")), toId = Warehouse(Unique("WH"));
            long bin = Bin(Unique("BIN"), fromId);
            var sku = Sku(Unique("SKU"));
            // This serial text is never inserted. The job must register it from the request's
            // `ItemMasterCode` field.
            string serial = Unique("SN");
            var stocked = Sku(Unique("SKU"));
            // A second item already has stock: a serial of 5 in the same bin, whose id the request
            // passes directly.
            long stockedId = Insert("a_item_serial", new { Serial = Unique("SN"), ItemMasterId = stocked.Item, ItemUomId = stocked.Uom, BinId = bin, Qty = 5, IsActive = 1, IsReceived = 1, CreatedBy = 1, EntityId = 1 });
            HttpClient client = await LoginAsync();

            // The first entry has `ItemSerialId` 0 and carries the new serial text in
            // `ItemMasterCode`. The second refers to the stocked serial by id and leaves the code
            // empty.
            JObject picked = await CallAsync(client, HttpMethod.Post, "/api/v2/pelvilix/Picking/CreateTransferPicking_V2", new
            {
                Warehouse = new { WarehouseId = fromId },
                DestinationLocation = new { WarehouseId = toId, IsVSFA = true },
                ItemSerialList = new[] { new { ItemSerialId = 0L, ItemMasterCode = serial, BinId = bin, Qty = 3, ItemMasterId = sku.Item, ItemUomId = sku.Uom },
                    new { ItemSerialId = stockedId, ItemMasterCode = "", BinId = bin, Qty = 2, ItemMasterId = stocked.Item, ItemUomId = stocked.Uom } }
            });

            Assert.True((bool)picked["success"], picked.ToString());
            // This walks from the new serial to its picking serial, detail, picking, transfer
            // order, order line and delivery order. It expects quantity 3 everywhere, a DODN
            // transfer order running from the source to the destination warehouse, and a delivery
            // order that is issued but not yet received.
            Assert.Equal(1L, Count(@"SELECT COUNT(*) FROM a_item_serial s JOIN a_picking_serial ps ON ps.ItemSerialId = s.ItemSerialId
                JOIN a_picking_detail pd ON pd.PickingDetailId = ps.PickingDetailId JOIN a_picking p ON p.PickingId = pd.PickingId
                JOIN a_order o ON o.OrderId = p.OrderId JOIN a_order_detail od ON od.OrderDetailId = pd.OrderDetailId
                JOIN a_delivery_order_serial ds ON ds.PickingSerialId = ps.PickingSerialId JOIN a_delivery_order d ON d.DeliveryOrderId = (SELECT DeliveryOrderId FROM a_delivery_order_detail WHERE DeliveryOrderDetailId = ds.DeliveryOrderDetailId)
                WHERE s.Serial = @serial AND s.BinId = @bin AND ps.Qty = 3 AND ps.BinId = @bin AND pd.PickedQty = 3 AND od.ItemMasterId = @item AND od.IssuedQty = 3
                AND o.DocType = 'DODN' AND o.IsTransfer = 1 AND o.IsIssued = 1 AND o.WarehouseId = @fromId AND o.DestinationWarehouseId = @toId AND p.IsIssued = 1 AND d.OrderId = o.OrderId AND d.IsIssued = 1 AND d.IsReceived = 0",
                new { serial, bin, item = sku.Item, fromId, toId }));
            // The stocked serial is picked for 2, and its own quantity falls from 5 to 3.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_picking_serial ps JOIN a_item_serial s ON s.ItemSerialId = ps.ItemSerialId WHERE ps.ItemSerialId = @stockedId AND ps.Qty = 2 AND s.Qty = 3", new { stockedId }));
        }

        [Fact]
        public async Task Transfer_picking_issues_the_scanned_serial_on_a_transfer_order_picking_and_delivery_order()
        {
            Grant("Transfer", "Post");
            long fromId = Warehouse(Unique("WH")), toId = Warehouse(Unique("WH"));
            long bin = Bin(Unique("BIN"), fromId);
            var sku = Sku(Unique("SKU"));
            // RFID tracking is switched off for the item before its serial is seeded. The request
            // then names the serial only by id.
            Scalar("UPDATE a_item_master SET TrackByRFID = 0 WHERE ItemMasterId = @Item", new { sku.Item });
            long serialId = Insert("a_item_serial", new { Serial = Unique("SN"), ItemMasterId = sku.Item, ItemUomId = sku.Uom, BinId = bin, Qty = 5, IsActive = 1, IsReceived = 1, CreatedBy = 1, EntityId = 1 });
            HttpClient client = await LoginAsync();

            // A single entry takes 2 from the serial of 5 in the source bin.
            JObject picked = await CallAsync(client, HttpMethod.Post, "/api/v2/pelvilix/Picking/CreateTransferPicking", new
            {
                Warehouse = new { WarehouseId = fromId },
                DestinationLocation = new { WarehouseId = toId, IsVSFA = true },
                ItemSerialList = new[] { new { ItemSerialId = serialId, BinId = bin, Qty = 2, ItemMasterId = sku.Item, ItemUomId = sku.Uom } }
            });

            Assert.True((bool)picked["success"], picked.ToString());
            // The exact message text is part of the answer being checked, not just the flag.
            Assert.Equal("Successfully picked for transfer", (string)picked["message"]);
            // Same chain as the V2 transfer, but the delivery order is reached through its detail
            // row. The order must be a DODN transfer between the two warehouses, issued and not
            // yet received.
            Assert.Equal(1L, Count(@"SELECT COUNT(*) FROM a_picking_serial ps JOIN a_picking_detail pd ON pd.PickingDetailId = ps.PickingDetailId
                JOIN a_picking p ON p.PickingId = pd.PickingId JOIN a_order o ON o.OrderId = p.OrderId JOIN a_order_detail od ON od.OrderDetailId = pd.OrderDetailId
                JOIN a_delivery_order_serial ds ON ds.PickingSerialId = ps.PickingSerialId JOIN a_delivery_order_detail dd ON dd.DeliveryOrderDetailId = ds.DeliveryOrderDetailId
                JOIN a_delivery_order d ON d.DeliveryOrderId = dd.DeliveryOrderId
                WHERE ps.ItemSerialId = @serialId AND ps.Qty = 2 AND pd.PickedQty = 2 AND od.ItemMasterId = @item AND od.IssuedQty = 2
                AND o.DocType = 'DODN' AND o.IsTransfer = 1 AND o.IsIssued = 1 AND o.WarehouseId = @fromId AND o.DestinationWarehouseId = @toId
                AND p.IsIssued = 1 AND d.OrderId = o.OrderId AND d.IsIssued = 1 AND d.IsReceived = 0",
                new { serialId, item = sku.Item, fromId, toId }));
            // The serial keeps 5 − 2 = 3.
            Assert.Equal(3m, (decimal)Scalar("SELECT Qty FROM a_item_serial WHERE ItemSerialId = @serialId", new { serialId }));
        }

        [Fact]
        public async Task Sub_warehouse_transfer_picking_writes_a_received_transfer_order_picking_and_delivery_order_between_sub_warehouses()
        {
            Grant("Transfer", "Post");
            // The two sub-warehouse ids come from the same warehouse seeding as the parent
            // warehouse.
            long warehouseId = Warehouse(Unique("WH")), fromSub = Warehouse(Unique("SW")), toSub = Warehouse(Unique("SW"));
            long bin = Bin(Unique("BIN"), warehouseId);
            var sku = Sku(Unique("SKU"));
            Scalar("UPDATE a_item_master SET TrackByRFID = 0 WHERE ItemMasterId = @Item", new { sku.Item });
            string serial = Unique("SN");
            // A bulk, non-RFID serial of 5 starts in the source sub warehouse.
            Insert("a_item_serial", new { Serial = serial, ItemMasterId = sku.Item, ItemUomId = sku.Uom, BinId = bin, Qty = 5, IsActive = 1, IsReceived = 1, CreatedBy = 1, EntityId = 1, SubWarehouseId = fromSub });
            var tagged = Sku(Unique("SKU"));
            // A second item is set to track by RFID so that its serial behaves as a tag.
            Scalar("UPDATE a_item_master SET TrackByRFID = 1 WHERE ItemMasterId = @Item", new { tagged.Item });
            // A 32-digit GUID hex string is cut to its first 24 digits and upper-cased, giving a
            // tag-length serial.
            string tag = Guid.NewGuid().ToString("N").Substring(0, 24).ToUpperInvariant();
            long tagId = Serial(tag, tagged, bin);
            // The tag is moved into the source sub warehouse after it is seeded, so both serials
            // start on the same side.
            Scalar("UPDATE a_item_serial SET SubWarehouseId = @fromSub WHERE ItemSerialId = @tagId", new { fromSub, tagId });
            HttpClient client = await LoginAsync();

            // Entries are matched by `SerialNo`: 2 of the bulk serial and the whole tag of 1.
            JObject picked = await CallAsync(client, HttpMethod.Post, "/api/v2/pelvilix/Picking/CreateSubWhTransferPicking", new
            {
                Warehouse = new { WarehouseId = warehouseId },
                SubWarehouse = new { WarehouseId = fromSub },
                DestinationSubWarehouse = new { WarehouseId = toSub },
                ItemSerialList = new[] { new { SerialNo = serial, BinId = bin, Qty = 2, ItemMasterId = sku.Item, ItemUomId = sku.Uom },
                    new { SerialNo = tag, BinId = bin, Qty = 1, ItemMasterId = tagged.Item, ItemUomId = tagged.Uom } }
            });

            Assert.True((bool)picked["success"], picked.ToString());
            Assert.Equal("Successfully picked for transfer", (string)picked["message"]);
            // Unlike the warehouse transfers, this delivery order is already received, and so are
            // its detail (2 received) and serial row. The order carries the parent warehouse plus
            // the source and destination sub warehouses.
            Assert.Equal(1L, Count(@"SELECT COUNT(*) FROM a_picking_serial ps JOIN a_picking_detail pd ON pd.PickingDetailId = ps.PickingDetailId
                JOIN a_picking p ON p.PickingId = pd.PickingId JOIN a_order o ON o.OrderId = p.OrderId JOIN a_order_detail od ON od.OrderDetailId = pd.OrderDetailId
                JOIN a_delivery_order_serial ds ON ds.PickingSerialId = ps.PickingSerialId JOIN a_delivery_order_detail dd ON dd.DeliveryOrderDetailId = ds.DeliveryOrderDetailId
                JOIN a_delivery_order d ON d.DeliveryOrderId = dd.DeliveryOrderId
                WHERE ps.SerialNo = @serial AND ps.Qty = 2 AND ps.BinId = @bin AND pd.PickedQty = 2 AND od.ItemMasterId = @item AND od.IssuedQty = 2
                AND o.DocType = 'DODN' AND o.IsIssued = 1 AND o.WarehouseId = @warehouseId AND o.SubWarehouseId = @fromSub AND o.DestinationSubWarehouseId = @toSub
                AND p.IsIssued = 1 AND d.OrderId = o.OrderId AND d.IsReceived = 1 AND dd.ReceivedQty = 2 AND ds.IsReceived = 1",
                new { serial, bin, item = sku.Item, warehouseId, fromSub, toSub }));
            // The bulk serial splits. The source row keeps 5 − 2 = 3 …
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_item_serial WHERE Serial = @serial AND SubWarehouseId = @fromSub AND Qty = 3", new { serial, fromSub }));
            // … and a new row with the same serial text holds the 2 in the destination sub
            // warehouse, in the same bin and already received.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_item_serial WHERE Serial = @serial AND SubWarehouseId = @toSub AND Qty = 2 AND BinId = @bin AND IsReceived = 1", new { serial, toSub, bin }));
            // The tag is not split. Its own row moves whole, quantity 1, to the destination sub
            // warehouse.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_item_serial WHERE ItemSerialId = @tagId AND SubWarehouseId = @toSub AND Qty = 1", new { tagId, toSub }));
        }

        [Fact]
        public async Task Picking_orders_by_location_to_pack_list_the_picked_picking_on_v2_standard_valrito_and_pelvilix()
        {
            Grant("Picking", "View");
            Grant("Order", "Get");
            long warehouseId = Warehouse(Unique("WH"));
            // The order and the picking are both seeded as picked, which is the state the pack
            // listing below asks for.
            long order = Insert("a_order", new { CompanyId, WarehouseId = warehouseId, RefNo = Unique("SO"), IsActive = 1, IsPicked = 1, CreatedBy = 1 });
            string refNo = Unique("PK");
            Insert("a_picking", new { WarehouseId = warehouseId, OrderId = order, RefNo = refNo, IsActive = 1, IsPicked = 1, CreatedBy = 1 });
            HttpClient client = await LoginAsync();

            // The same seeded picking must appear through all three route prefixes.
            foreach (string route in new[] { "/api/v2/Picking", "/api/v2/valrito/Picking", "/api/v2/pelvilix/Picking" })
            {
                // The query asks for the pack list (`IsPack` true) while excluding unpick and
                // transfer orders.
                JObject orders = await CallAsync(client, HttpMethod.Get, route + "/GetAllPickingOrdersByLoc?warehouseId=" + warehouseId + "&IsPack=true&IsUnPick=false&IsTransfer=false");
                Assert.True((bool)orders["success"], route + ": " + orders);
                // The warehouse is new, so exactly one order should come back, and its `orderNo`
                // is the picking's reference number.
                Assert.Equal(refNo, (string)Assert.Single(orders["orders"])["orderNo"]);
            }
        }

        [Fact]
        public async Task Picking_orders_to_unpick_list_a_picking_once_though_two_of_its_lines_hold_picked_stock()
        {
            long warehouseId = Warehouse(Unique("WH"));
            var sku = Sku(Unique("SKU"));
            // This seeds a picked picking over one serial; only the order and picking ids are
            // needed.
            var (orderId, pickingId, _, _) = PickingFor(warehouseId, sku, Serial(Unique("SN"), sku, Bin(Unique("BIN"), warehouseId)), picked: true);
            // A second order line and picking detail, each with 1 picked, give the picking two
            // lines holding picked stock.
            long orderDetail = Insert("a_order_detail", new { OrderId = orderId, LineNo = 2, ItemMasterId = sku.Item, ItemUomId = sku.Uom, Qty = 1, PickedQty = 1, IsActive = 1, CreatedBy = 1 });
            Insert("a_picking_detail", new { PickingId = pickingId, OrderDetailId = orderDetail, Qty = 1, PickedQty = 1, IsActive = 1, CreatedBy = 1 });
            string refNo = (string)Scalar("SELECT RefNo FROM a_picking WHERE PickingId = @pickingId", new { pickingId });
            HttpClient client = await LoginAsync();

            JObject orders = await CallAsync(client, HttpMethod.Get, "/api/v2/Picking/GetAllPickingOrdersByLoc?warehouseId=" + warehouseId + "&IsPack=false&IsUnPick=true&IsTransfer=false");

            Assert.True((bool)orders["success"], orders.ToString());
            // The picking must still appear once, not once per picked line.
            Assert.Equal(refNo, (string)Assert.Single(orders["orders"])["orderNo"]);
        }

        [Fact]
        public async Task Serial_check_for_picking_answers_only_the_serials_that_can_be_picked()
        {
            // Two serials of the same item in the same bin. The second is then flagged as picked.
            string free = Unique("SN"), picked = Unique("SN");
            var sku = Sku(Unique("SKU"));
            long bin = Bin(Unique("BIN"));
            Serial(free, sku, bin);
            // The id returned for the new serial is passed directly into the update that flags it.
            Scalar("UPDATE a_item_serial SET IsPicked = 1 WHERE ItemSerialId = @id", new { id = Serial(picked, sku, bin) });
            HttpClient client = await LoginAsync();

            JObject answer = await CallAsync(client, HttpMethod.Post, "/api/v2/pelvilix/Data/GetSerialByEpcListPicking",
                new { Warehouse = new { WarehouseId }, SerialList = new[] { new { EpcNo = free }, new { EpcNo = picked } } });

            Assert.True((bool)answer["success"], answer.ToString());
            // Only the free serial may be returned; the picked one is filtered out.
            Assert.Equal(free, (string)Assert.Single(answer["serialNos"])["epcNo"]);
        }

        [Fact]
        public async Task Sub_warehouse_transfer_picking_v2_moves_the_picked_quantity_of_a_serial_to_the_destination_sub_warehouse()
        {
            Grant("Transfer", "Post");
            // The parent warehouse and two sub warehouses are seeded the same way as in the first
            // sub-warehouse test.
            long warehouseId = Warehouse(Unique("WH")), fromSub = Warehouse(Unique("SW")), toSub = Warehouse(Unique("SW"));
            long bin = Bin(Unique("BIN"), warehouseId);
            var sku = Sku(Unique("SKU"));
            string serial = Unique("SN");
            // The serial of 5 starts in the source sub warehouse.
            Insert("a_item_serial", new { Serial = serial, ItemMasterId = sku.Item, ItemUomId = sku.Uom, BinId = bin, Qty = 5, IsActive = 1, IsReceived = 1, CreatedBy = 1, EntityId = 1, SubWarehouseId = fromSub });
            HttpClient client = await LoginAsync();

            // The V2 route takes the serial text under `Serial` rather than `SerialNo`.
            JObject picked = await CallAsync(client, HttpMethod.Post, "/api/v2/pelvilix/Picking/CreateSubWhTransferPicking_V2", new
            {
                Warehouse = new { WarehouseId = warehouseId },
                SubWarehouse = new { WarehouseId = fromSub },
                DestinationSubWarehouse = new { WarehouseId = toSub },
                ItemSerialList = new[] { new { Serial = serial, BinId = bin, Qty = 2, ItemMasterId = sku.Item, ItemUomId = sku.Uom } }
            });

            Assert.True((bool)picked["success"], picked.ToString());
            // 5 − 2 = 3 stays in the source sub warehouse …
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_item_serial WHERE Serial = @serial AND SubWarehouseId = @fromSub AND Qty = 3", new { serial, fromSub }));
            // … and a second row with the same serial text holds the 2 in the destination sub
            // warehouse, in the same bin.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_item_serial WHERE Serial = @serial AND SubWarehouseId = @toSub AND Qty = 2 AND BinId = @bin", new { serial, toSub, bin }));
        }

        [Fact]
        public async Task Update_picking_order_by_serials_picks_the_scanned_serials_and_answers_success()
        {
            Grant("Order", "Update");
            long warehouseId = Warehouse(Unique("WH"));
            Bin(Unique("ISS"), warehouseId, issuance: true);
            long bin = Bin(Unique("BIN"), warehouseId);
            var first = Sku(Unique("SKU"));
            var second = Sku(Unique("SKU"));
            // Two items, each with its own serial in the stock bin.
            long firstSerial = Serial(Unique("SN"), first, bin), secondSerial = Serial(Unique("SN"), second, bin);
            // The helper's picking covers the first serial and is not yet picked.
            var (orderId, picking, _, _) = PickingFor(warehouseId, first, firstSerial, picked: false);
            // A second line for the other item, with its picking detail and a picking-serial row
            // already pointing at the second serial.
            long orderDetail = Insert("a_order_detail", new { OrderId = orderId, LineNo = 2, ItemMasterId = second.Item, ItemUomId = second.Uom, Qty = 1, ReservedQty = 1, IsActive = 1, CreatedBy = 1 });
            long pickingDetail = Insert("a_picking_detail", new { PickingId = picking, OrderDetailId = orderDetail, Qty = 1, IsActive = 1, CreatedBy = 1 });
            Insert("a_picking_serial", new { PickingDetailId = pickingDetail, ItemSerialId = secondSerial, Qty = 1, IsActive = 1, CreatedBy = 1 });
            HttpClient client = await LoginAsync();

            // `IsSerial` true: the entries carry only serial ids, with no quantity or detail.
            JObject picked = await CallAsync(client, HttpMethod.Post, "/api/v2/pelvilix/Picking/UpdatePickingOrder", new
            {
                IsSerial = true,
                OrderId = picking,
                Warehouse = new { WarehouseId = warehouseId },
                ItemSerialList = new[] { new { ItemSerialId = firstSerial }, new { ItemSerialId = secondSerial } }
            });

            Assert.True((bool)picked["success"], picked.ToString());
            // Only the picking's picked flag is checked once both serials are scanned.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_picking WHERE PickingId = @picking AND IsPicked = 1", new { picking }));
        }
    }
}
