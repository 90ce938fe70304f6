/*
 * Tests the transfer receiving endpoints end to end over HTTP. Each test seeds warehouses, bins,
 * an item and serials with direct row inserts, logs in, and sends a Receiving endpoint the
 * destination warehouse code and a list of serials. It then checks the resulting rows with SQL
 * counts. InTransit builds the shared starting state: a serial issued from the source warehouse on
 * a transfer order, plus that order's delivery order, returning the ids the assertions need.
 * EventuallyAsync polls for history rows that are written only after the response returns.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Cyrivel.Tests
{
    /// <summary>V1 Standard receiving of transfers: delivery orders and discrepancy orders arrive at the destination.</summary>
    [Collection("Cyrivel")]
    public class V1ReceivingTests : JobTest
    {
        /// <summary>
        /// The factory comes through the xUnit "Cyrivel" collection, so these tests share it with
        /// the rest of that collection and do not run in parallel with them.
        /// </summary>
        public V1ReceivingTests(CyrivelFactory factory) : base(factory)
        {
        }

        /// <summary>A serial picked and issued in one warehouse on a transfer order and its delivery order.</summary>
        private static (long Serial, long Order, long DeliveryOrder, long DeliveryOrderDetail, long DeliveryOrderSerial) InTransit(string serial, (long Item, long Uom) sku, long fromId, long toId, string deliveryNo)
        {
            // The serial starts in an issuance bin of the source warehouse with IsIssued and
            // IsTransferTransit set and IsReceived cleared; receiving tests assert how these flags
            // change. EncodedEPC is given the same text as Serial.
            long serialId = Insert("a_item_serial", new { Serial = serial, EncodedEPC = serial, ItemMasterId = sku.Item, ItemUomId = sku.Uom, BinId = Bin(Unique("ISS"), fromId, issuance: true), Qty = 1, IsActive = 1, IsReceived = 0, IsIssued = 1, IsTransferTransit = 1, CreatedBy = 1, EntityId = 1 });
            // picked: true seeds the serial as already picked on the order that PickingFor creates
            // in the source warehouse.
            var picking = PickingFor(fromId, sku, serialId, picked: true);
            // The order only becomes a transfer to toId here, after PickingFor has created it.
            Scalar("UPDATE a_order SET IsTransfer = 1, DestinationWarehouseId = @toId WHERE OrderId = @order", new { toId, order = picking.Order });
            var delivery = DeliveryOrderFor(deliveryNo, picking.Order, sku, serialId, picking.PickingSerial);
            // The detail id is read back through the delivery order serial row because
            // DeliveryOrderFor's result is only used for the header and serial ids.
            long detailId = Convert.ToInt64(Scalar("SELECT DeliveryOrderDetailId FROM a_delivery_order_serial WHERE DeliveryOrderSerialId = @id", new { id = delivery.DeliveryOrderSerial }));
            return (serialId, picking.Order, delivery.DeliveryOrder, detailId, delivery.DeliveryOrderSerial);
        }

        /// <summary>
        /// Waits for rows written after the HTTP answer, checking up to 50 times, 200 ms apart
        /// (about 10 s in all).
        /// </summary>
        private static async Task<bool> EventuallyAsync(Func<bool> condition)
        {
            // The loop stops as soon as the condition holds; otherwise it sleeps and retries.
            for (int i = 0; i < 50 && !condition(); i++)
                await Task.Delay(200);
            // The condition is checked once more after the loop, so a row that appears during the
            // last delay still counts.
            return condition();
        }

        [Fact]
        public async Task Delivery_order_receiving_brings_the_transfer_serial_into_staging_and_closes_the_delivery_order()
        {
            Grant("Receiving", "UpdateDeliveryOrderReceiving");
            string to = Unique("WH"), serial = Unique("SN"), deliveryNo = Unique("DO");
            long fromId = Warehouse(Unique("WH")), toId = Warehouse(to);
            // The staging bin is a receiving bin in the destination warehouse; its id is sent as
            // BinId, and the serial is expected to end up there.
            long staging = Bin(Unique("RCV"), toId, receiving: true);
            var sku = Sku(Unique("SKU"));
            var transit = InTransit(serial, sku, fromId, toId, deliveryNo);
            HttpClient client = await LoginAsync();

            // The warehouse is named by code, not id; the list item names the serial, the delivery
            // order number and id, the item and the target bin.
            JObject received = await CallAsync(client, HttpMethod.Put, "/api/v1/Receiving/UpdateDeliveryOrderReceiving", new
            {
                Warehouse = new { Code = to },
                ItemSerialList = new[] { new { SerialNo = serial, OrderNo = deliveryNo, OrderId = transit.DeliveryOrder, ItemMasterId = sku.Item, BinId = staging } }
            });

            Assert.True((bool)received["success"], received.ToString());
            // Receipt must flip all three flags together (received on, transit and issued off) and
            // move the serial into the staging bin.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_item_serial WHERE ItemSerialId = @id AND IsReceived = 1 AND IsTransferTransit = 0 AND IsIssued = 0 AND BinId = @staging", new { id = transit.Serial, staging }));
            // The three-way join passes only if the header, its detail (ReceivedQty 1) and the
            // serial row are all marked received in the same order.
            Assert.Equal(1L, Count(@"SELECT COUNT(*) FROM a_delivery_order d JOIN a_delivery_order_detail dd ON dd.DeliveryOrderId = d.DeliveryOrderId JOIN a_delivery_order_serial ds ON ds.DeliveryOrderDetailId = dd.DeliveryOrderDetailId
                WHERE d.DeliveryOrderId = @id AND d.IsReceived = 1 AND dd.ReceivedQty = 1 AND ds.IsReceived = 1 AND ds.ReceivedBy = 1", new { id = transit.DeliveryOrder }));
            // The line's history (before and after) is written after the answer.
            Assert.True(await EventuallyAsync(() => Count(@"SELECT COUNT(*) FROM a_order_tran t JOIN a_order_tran_detail d ON d.OrderTranId = t.OrderTranId
                WHERE t.DeliveryOrderId = @id AND t.TransactionBy = 1 AND d.DeliveryOrderDetailId = @detail AND d.IsEdited = 1", new { id = transit.DeliveryOrder, detail = transit.DeliveryOrderDetail }) == 1));
        }

        /// <summary>
        /// Four routes, three under v1 and one under v2, must give the same result for the same
        /// request; this test makes no Grant call.
        /// </summary>
        [Theory]
        [InlineData("/api/v1/Receiving/UpdateDeliveryOrderReceiving")]
        [InlineData("/api/v1/garvonia/Receiving/UpdateDeliveryOrderReceiving")]
        [InlineData("/api/v1/bridenix/Receiving/UpdateDeliveryOrderReceiving")]
        [InlineData("/api/v2/rennotra/Receiving/UpdateDeliveryOrderReceiving")]
        public async Task Delivery_order_receiving_takes_the_serial_to_its_open_line_past_a_received_line_of_the_same_item_not_yet_put_away(string route)
        {
            string to = Unique("WH"), serial = Unique("SN"), deliveryNo = Unique("DO");
            long fromId = Warehouse(Unique("WH")), toId = Warehouse(to);
            // Neither bin id is kept, and the request below names no bin.
            Bin(Unique("RCV"), toId, receiving: true);
            Bin(Unique("PUT"), toId, putaway: true);
            var sku = Sku(Unique("SKU"));
            var transit = InTransit(serial, sku, fromId, toId, deliveryNo);
            // The original line of the item now looks fully received but not yet put away.
            Scalar("UPDATE a_delivery_order_detail SET ReceivedQty = 1 WHERE DeliveryOrderDetailId = @id", new { id = transit.DeliveryOrderDetail });
            // A second, open line for the same item and unit, with Qty 1, is added to the same
            // delivery order.
            long open = Insert("a_delivery_order_detail", new { DeliveryOrderId = transit.DeliveryOrder, ItemMasterId = sku.Item, ItemUomId = sku.Uom, Qty = 1 });
            // The serial is moved onto the open line, so a match on the serial's own line must
            // reach the open line rather than the earlier received line of the same item.
            Scalar("UPDATE a_delivery_order_serial SET DeliveryOrderDetailId = @open WHERE DeliveryOrderSerialId = @id", new { open, id = transit.DeliveryOrderSerial });
            HttpClient client = await LoginAsync();

            // Unlike the first test, the list item carries no BinId or ItemMasterId.
            JObject received = await CallAsync(client, HttpMethod.Put, route, new
            {
                Warehouse = new { Code = to },
                ItemSerialList = new[] { new { SerialNo = serial, OrderNo = deliveryNo, OrderId = transit.DeliveryOrder } }
            });

            Assert.True((bool)received["success"], received.ToString());
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_item_serial WHERE ItemSerialId = @id AND IsReceived = 1", new { id = transit.Serial }));
            // The open line, not the first one, must show the receipt.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_delivery_order_detail WHERE DeliveryOrderDetailId = @open AND ReceivedQty = 1", new { open }));
        }

        [Fact]
        public async Task Delivery_order_receiving_takes_a_loose_serial_listed_after_a_packed_one_and_records_it_in_the_receiving_warehouse()
        {
            Grant("Receiving", "UpdateDeliveryOrderReceiving");
            string to = Unique("WH"), loose = Unique("SN"), deliveryNo = Unique("DO");
            long fromId = Warehouse(Unique("WH")), toId = Warehouse(to);
            long staging = Bin(Unique("RCV"), toId, receiving: true), transit = Bin(Unique("ISS"), fromId, issuance: true);
            var sku = Sku(Unique("SKU"));
            // The packed serial has no EncodedEPC and is never sent in the request.
            long packedId = Insert("a_item_serial", new { Serial = Unique("SN"), ItemMasterId = sku.Item, ItemUomId = sku.Uom, BinId = transit, Qty = 1, IsActive = 1, IsIssued = 1, IsTransferTransit = 1, CreatedBy = 1, EntityId = 1 });
            long looseId = Insert("a_item_serial", new { Serial = loose, EncodedEPC = loose, ItemMasterId = sku.Item, ItemUomId = sku.Uom, BinId = transit, Qty = 1, IsActive = 1, IsIssued = 1, IsTransferTransit = 1, CreatedBy = 1, EntityId = 1 });
            // The order, delivery order and one detail with Qty 2 are built by hand instead of
            // with InTransit, so that two serials can share a single detail.
            long order = Insert("a_order", new { CompanyId, WarehouseId = fromId, DestinationWarehouseId = toId, IsTransfer = 1, RefNo = Unique("TR"), IsActive = 1, CreatedBy = 1 });
            long deliveryOrder = Insert("a_delivery_order", new { OrderId = order, DeliveryRefNo = deliveryNo, IsActive = 1, CreatedBy = 1 });
            long detail = Insert("a_delivery_order_detail", new { DeliveryOrderId = deliveryOrder, ItemMasterId = sku.Item, ItemUomId = sku.Uom, Qty = 2 });
            // The packed serial's delivery order serial row links through a packing serial, while
            // the loose one links straight to its picking serial.
            long packing = Insert("a_packing", new { PackingSerial = Unique("PACK"), TotalPackages = 1, IsActive = 1, CreatedBy = 1 });
            long packedPick = Insert("a_picking_serial", new { ItemSerialId = packedId, Qty = 1, IsActive = 1, IsPicked = 1, CreatedBy = 1 });
            Insert("a_delivery_order_serial", new { DeliveryOrderDetailId = detail, ItemSerialId = packedId, PackingSerialId = Insert("a_packing_serial", new { PackingId = packing, PickingSerialId = packedPick, IsActive = 1, CreatedBy = 1 }) });
            // The loose serial row is inserted after the packed one, so it comes second on the
            // detail.
            long looseSerial = Insert("a_delivery_order_serial", new { DeliveryOrderDetailId = detail, ItemSerialId = looseId, PickingSerialId = Insert("a_picking_serial", new { ItemSerialId = looseId, Qty = 1, IsActive = 1, IsPicked = 1, CreatedBy = 1 }) });
            HttpClient client = await LoginAsync();

            // Only the loose serial is sent; the packed one stays unreceived.
            JObject received = await CallAsync(client, HttpMethod.Put, "/api/v1/Receiving/UpdateDeliveryOrderReceiving", new
            {
                Warehouse = new { Code = to },
                ItemSerialList = new[] { new { SerialNo = loose, OrderNo = deliveryNo, OrderId = deliveryOrder } }
            });

            Assert.True((bool)received["success"], received.ToString());
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_delivery_order_serial WHERE DeliveryOrderSerialId = @looseSerial AND IsReceived = 1", new { looseSerial }));
            // The item transaction must record the destination staging bin and the receiving
            // warehouse toId, not the source warehouse fromId. Here "transit" is the source
            // issuance bin id, not an InTransit tuple.
            Assert.Equal(1L, Count(@"SELECT COUNT(*) FROM a_item_tran t JOIN a_item_tran_detail d ON d.ItemTranId = t.ItemTranId
                WHERE d.ItemSerialId = @looseId AND t.DestinationBinId = @staging AND t.TransactionWarehouseId = @toId", new { looseId, staging, toId }));
        }

        [Fact]
        public async Task Discrepancy_receiving_brings_the_missing_serial_into_staging_and_records_the_line_history()
        {
            // Discrepancy receiving is granted under a different module and function from delivery
            // order receiving.
            Grant("WMS_DiscrepancyReceiving", "Access_Mobile");
            string to = Unique("WH"), serial = Unique("SN"), discrepancyNo = Unique("DIS");
            long fromId = Warehouse(Unique("WH")), toId = Warehouse(to);
            long staging = Bin(Unique("RCV"), toId, receiving: true);
            var sku = Sku(Unique("SKU"));
            // The delivery order number is not used again; the request refers to the discrepancy
            // instead.
            var transit = InTransit(serial, sku, fromId, toId, Unique("DO"));
            // The discrepancy chain mirrors the delivery order: header on the delivery order, a
            // detail on its detail with DiscrepancyQty 1, and a serial on its serial row.
            long discrepancyId = Insert("a_discrepancy", new { CompanyId, WarehouseId = toId, DeliveryOrderId = transit.DeliveryOrder, DiscrepancyRefNo = discrepancyNo, IsActive = 1, CreatedBy = 1 });
            long detailId = Insert("a_discrepancy_detail", new { DiscrepancyId = discrepancyId, DeliveryOrderDetailId = transit.DeliveryOrderDetail, DiscrepancyQty = 1, IsActive = 1, CreatedBy = 1 });
            long discrepancySerialId = Insert("a_discrepancy_serial", new { DiscrepancyDetailId = detailId, DeliveryOrderSerialId = transit.DeliveryOrderSerial, Qty = 1, IsActive = 1, CreatedBy = 1 });
            HttpClient client = await LoginAsync();

            // OrderNo is the discrepancy reference and OrderId the discrepancy id, not the
            // delivery order's.
            JObject received = await CallAsync(client, HttpMethod.Put, "/api/v1/Receiving/UpdateDiscrepancyOrderReceiving", new
            {
                Warehouse = new { Code = to },
                ItemSerialList = new[] { new { SerialNo = serial, OrderNo = discrepancyNo, OrderId = discrepancyId } }
            });

            Assert.True((bool)received["success"], received.ToString());
            // Unlike the delivery order test, IsIssued is not checked here.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_item_serial WHERE ItemSerialId = @id AND IsReceived = 1 AND IsTransferTransit = 0 AND BinId = @staging", new { id = transit.Serial, staging }));
            // The serial must be received on the discrepancy side, with the detail at ReceivedQty
            // 1 and the header closed.
            Assert.Equal(1L, Count(@"SELECT COUNT(*) FROM a_discrepancy d JOIN a_discrepancy_detail dd ON dd.DiscrepancyId = d.DiscrepancyId JOIN a_discrepancy_serial ds ON ds.DiscrepancyDetailId = dd.DiscrepancyDetailId
                WHERE d.DiscrepancyId = @discrepancyId AND d.IsReceived = 1 AND dd.ReceivedQty = 1 AND ds.DiscrepancySerialId = @discrepancySerialId AND ds.IsReceived = 1", new { discrepancyId, discrepancySerialId }));
            // The detail's old and new values are written after the answer, under the discrepancy.
            Assert.True(await EventuallyAsync(() => Count(@"SELECT COUNT(*) FROM a_order_tran t JOIN a_order_tran_detail d ON d.OrderTranId = t.OrderTranId
                WHERE t.DiscrepancyId = @discrepancyId AND d.DiscrepancyDetailId = @detailId AND d.IsEdited = 1 AND d.JsonNewValue LIKE '%""ReceivedQty"":1.0%'", new { discrepancyId, detailId }) == 1));
        }

        /// <summary>
        /// The bool picks the discrepancy variant, which adds a discrepancy chain and switches the
        /// order number to its reference.
        /// </summary>
        [Theory]
        [InlineData("/api/v1/Receiving/UpdateDeliveryOrderReceiving", false)]
        [InlineData("/api/v1/Receiving/UpdateDiscrepancyOrderReceiving", true)]
        public async Task A_serial_listed_twice_is_refused_before_anything_is_received(string route, bool discrepancy)
        {
            // Both grants are given so that either route is permitted and the refusal comes from
            // the request itself.
            Grant("Receiving", "UpdateDeliveryOrderReceiving");
            Grant("WMS_DiscrepancyReceiving", "Access_Mobile");
            string to = Unique("WH"), serial = Unique("SN"), orderNo = Unique("DO");
            long fromId = Warehouse(Unique("WH")), toId = Warehouse(to);
            Bin(Unique("RCV"), toId, receiving: true);
            var sku = Sku(Unique("SKU"));
            var transit = InTransit(serial, sku, fromId, toId, orderNo);
            // Two to receive, so the order is still open after the serial's first pass.
            Scalar("UPDATE a_delivery_order_detail SET Qty = 2 WHERE DeliveryOrderDetailId = @id", new { id = transit.DeliveryOrderDetail });
            // The discrepancy variant replaces orderNo, so both list entries name the discrepancy
            // rather than the delivery order.
            if (discrepancy)
            {
                orderNo = Unique("DIS");
                long discrepancyId = Insert("a_discrepancy", new { CompanyId, WarehouseId = toId, DeliveryOrderId = transit.DeliveryOrder, DiscrepancyRefNo = orderNo, IsActive = 1, CreatedBy = 1 });
                // DiscrepancyQty 2 matches the delivery order detail's Qty 2 set above.
                long detailId = Insert("a_discrepancy_detail", new { DiscrepancyId = discrepancyId, DeliveryOrderDetailId = transit.DeliveryOrderDetail, DiscrepancyQty = 2, IsActive = 1, CreatedBy = 1 });
                Insert("a_discrepancy_serial", new { DiscrepancyDetailId = detailId, DeliveryOrderSerialId = transit.DeliveryOrderSerial, Qty = 1, IsActive = 1, CreatedBy = 1 });
            }
            HttpClient client = await LoginAsync();

            // The same serial is listed twice with no OrderId; the order is found by number alone.
            JObject received = await CallAsync(client, HttpMethod.Put, route, new
            {
                Warehouse = new { Code = to },
                ItemSerialList = new[] { new { SerialNo = serial, OrderNo = orderNo }, new { SerialNo = serial, OrderNo = orderNo } }
            });

            // The call must fail as a whole.
            Assert.False((bool)received["success"], received.ToString());
            // Summing both tables lets one assertion cover either route: no serial row is marked
            // received on the delivery order or the discrepancy side.
            Assert.Equal(0L, Count("SELECT COUNT(*) FROM a_delivery_order_serial WHERE DeliveryOrderSerialId = @id AND IsReceived = 1", new { id = transit.DeliveryOrderSerial })
                + Count("SELECT COUNT(*) FROM a_discrepancy_serial WHERE DeliveryOrderSerialId = @id AND IsReceived = 1", new { id = transit.DeliveryOrderSerial }));
            // No item transaction detail exists for the serial, so the refusal leaves no partial
            // movement behind.
            Assert.Equal(0L, Count("SELECT COUNT(*) FROM a_item_tran_detail WHERE ItemSerialId = @id", new { id = transit.Serial }));
        }

        /// <summary>
        /// No Grant is called, so the listing must work for the logged-in admin alone.
        /// </summary>
        [Fact]
        public async Task Discrepancy_orders_by_location_list_the_open_discrepancy_for_the_seeded_admin_without_a_grant()
        {
            string to = Unique("WH"), discrepancyNo = Unique("DIS");
            long toId = Warehouse(to);
            // This discrepancy has no delivery order or details; only its warehouse and active
            // flag tie it to the listing.
            long discrepancyId = Insert("a_discrepancy", new { CompanyId, WarehouseId = toId, DiscrepancyRefNo = discrepancyNo, IsActive = 1, CreatedBy = 1 });
            HttpClient client = await LoginAsync();

            // IsReceiving true is sent along with the warehouse code.
            JObject orders = await CallAsync(client, HttpMethod.Put, "/api/v1/Receiving/GetAllDiscrepancyOrdersByLoc", new { Warehouse = new { Code = to }, IsReceiving = true });

            Assert.True((bool)orders["success"], orders.ToString());
            // The response's orders array is searched for an entry whose orderId is the
            // discrepancy id.
            Assert.Contains(orders["orders"], x => (long)x["orderId"] == discrepancyId);
        }
    }
}
