/*
 * Covers the /Ocean/ routes in both directions. Inbound calls create, edit and cancel distribution
 * and online-shop orders and resend transfer receipts, and the checks read the order, picking and
 * receiving rows these calls leave. Outbound Test actions post a goods receive note, a stock
 * transit, a stock take and an RFID adjustment. Posted then reads back what the outbound service
 * kept for one collection and picks a single document by a header field. Order calls use
 * ApiKeyClient, while the transfer-receipt routes use a logged-in client.
 */
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Cyrivel.Tests
{
    /// <summary>Ocean inbound sales orders: distribution and online-shop orders created, edited and cancelled by the accounting side.</summary>
    [Collection("Cyrivel")]
    public class OceanOrderTests : JobTest
    {
        public OceanOrderTests(CyrivelFactory factory) : base(factory)
        {
        }

        /// <summary>
        /// Builds an order body whose header carries refNo and the warehouse code. Each (Sku, Qty)
        /// tuple becomes one detail at unit price 150 with remark "line N", N counting from 1, so
        /// lines keep the order they are passed in.
        /// </summary>
        private static object Body(string refNo, string wh, params (string Sku, double Qty)[] lines)
        {
            var details = new object[lines.Length];
            for (int i = 0; i < lines.Length; i++)
                details[i] = new { AcStockID = lines[i].Sku, AcStockUOMID = "PCS", ItemQuantity = lines[i].Qty, ItemUnitPrice = 150, ItemRemark1 = "line " + (i + 1) };
            return new
            {
                DocumentHeader = new { AcCusSalesOrderMID = refNo, AcCustomerID = 3001, AcLocationID = wh, DeliveryDate = "2026-12-20", DocumentDate = "2026-12-14", DocumentRemark = "from Ocean" },
                DocumentDetails = details
            };
        }

        [Fact]
        public async Task Distribution_order_is_created_with_its_lines_then_edited_and_cancelled_by_credit()
        {
            string wh = Unique("WH"), skuA = Unique("SKU"), skuB = Unique("SKU"), refNo = Unique("SO");
            long warehouseId = Warehouse(wh);
            var a = Sku(skuA);
            var b = Sku(skuB);
            HttpClient client = ApiKeyClient();
            const string route = "/api/v1/Ocean/Inbound/DistOrder";

            JObject created = await CallAsync(client, HttpMethod.Post, route, Body(refNo, wh, (skuA, 2), (skuB, 5)));
            Assert.True(created.Value<bool>("success"));
            // The order must be stored as an active, uncancelled DistOrder in the warehouse named
            // by the body's AcLocationID.
            long orderId = (long)Scalar("SELECT OrderId FROM a_order WHERE RefNo = @refNo AND TransferType = 'DistOrder' AND WarehouseId = @warehouseId AND IsCancelled = 0 AND IsActive = 1", new { refNo, warehouseId });
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_order_detail WHERE OrderId = @orderId AND LineNo = 1 AND ItemMasterId = @item AND ItemUomId = @uom AND Qty = 2 AND UnitPrice = 150 AND IsActive = 1", new { orderId, item = a.Item, uom = a.Uom }));
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_order_detail WHERE OrderId = @orderId AND LineNo = 2 AND ItemMasterId = @item AND Qty = 5 AND IsActive = 1", new { orderId, item = b.Item }));
            // One picking for the order under the same RefNo, with an active detail for each of
            // the two lines.
            Assert.Equal(2L, Count("SELECT COUNT(*) FROM a_picking_detail d JOIN a_picking p ON p.PickingId = d.PickingId WHERE p.OrderId = @orderId AND p.RefNo = @refNo AND d.IsActive = 1", new { orderId, refNo }));

            // The edit sends one line: line 1 becomes 4 of SKU B, line 2 is no longer sent.
            await CallAsync(client, HttpMethod.Put, route + "?refno=" + refNo, Body(refNo, wh, (skuB, 4)));
            // The edit reuses LineNo 1 for the new SKU and quantity instead of adding a line.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_order_detail WHERE OrderId = @orderId AND LineNo = 1 AND ItemMasterId = @item AND Qty = 4 AND IsActive = 1", new { orderId, item = b.Item }));
            // The line no longer sent stays as a row but is inactive, not deleted.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_order_detail WHERE OrderId = @orderId AND LineNo = 2 AND IsActive = 0", new { orderId }));
            // Only one active picking detail remains, at the new quantity of 4.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_picking_detail d JOIN a_picking p ON p.PickingId = d.PickingId WHERE p.OrderId = @orderId AND d.IsActive = 1 AND d.Qty = 4", new { orderId }));

            await CallAsync(client, HttpMethod.Delete, route + "?refno=" + refNo + "&IsCredit=true");
            // IsCredit=true gives the cancellation the reason text checked here.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_order WHERE OrderId = @orderId AND IsCancelled = 1 AND Reason = 'Cancelled by credit'", new { orderId }));
            // Cancelling also deactivates every line and cancels the picking.
            Assert.Equal(0L, Count("SELECT COUNT(*) FROM a_order_detail WHERE OrderId = @orderId AND IsActive = 1", new { orderId }));
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_picking WHERE OrderId = @orderId AND IsCancelled = 1", new { orderId }));
        }

        [Fact]
        public async Task Online_shop_order_keeps_its_tag_and_unknown_sku_or_picked_order_is_refused()
        {
            string wh = Unique("WH"), sku = Unique("SKU"), refNo = Unique("SO"), badRef = Unique("SO");
            Warehouse(wh);
            Sku(sku);
            HttpClient client = ApiKeyClient();

            // One known SKU and one unknown: the whole order is refused with 400 and no order row
            // is written, not even for the known line.
            HttpResponseMessage unknown = await client.PostAsync("/api/v1/Ocean/Inbound/ECommOrder", Json(Body(badRef, wh, (sku, 1), (Unique("NOSKU"), 1))));
            Assert.Equal(HttpStatusCode.BadRequest, unknown.StatusCode);
            Assert.Equal(0L, Count("SELECT COUNT(*) FROM a_order WHERE RefNo = @badRef", new { badRef }));

            await CallAsync(client, HttpMethod.Post, "/api/v1/Ocean/Inbound/ECommOrder", Body(refNo, wh, (sku, 3)));
            long orderId = (long)Scalar("SELECT OrderId FROM a_order WHERE RefNo = @refNo AND TransferType = 'ECommOrder'", new { refNo });

            // The distribution route does not reach an online-shop order.
            HttpResponseMessage otherKind = await client.DeleteAsync("/api/v1/Ocean/Inbound/DistOrder?refno=" + refNo + "&IsCredit=false");
            // Nothing is cancelled by this call, so the later Conflict check still meets an
            // uncancelled order.
            Assert.Equal(HttpStatusCode.NotFound, otherKind.StatusCode);

            // A picked quantity on the line makes the cancel answer 409 and leaves the order
            // uncancelled.
            Scalar("UPDATE a_order_detail SET PickedQty = 1 WHERE OrderId = @orderId", new { orderId });
            HttpResponseMessage picked = await client.DeleteAsync("/api/v1/Ocean/Inbound/ECommOrder?refno=" + refNo + "&IsCredit=false");
            Assert.Equal(HttpStatusCode.Conflict, picked.StatusCode);
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_order WHERE OrderId = @orderId AND IsCancelled = 0", new { orderId }));
        }
        [Fact]
        public async Task Transfer_order_txr_resent_before_receiving_updates_its_lines_on_both_routes()
        {
            string wh = Unique("WH"), sku = Unique("SKU");
            long warehouseId = Warehouse(wh);
            Sku(sku);
            HttpClient client = await LoginAsync();
            // Both routes run the same steps; each pass uses a fresh refNo and carton so the two
            // passes do not touch each other's rows.
            foreach (string route in new[] { "/api/v1/Ocean/Inbound/Order/TransferOrderTXR", "/api/v1/Ocean/Inbound/POSUpdate/TransferOrderTXR" })
            {
                string refNo = Unique("TXR"), carton = Unique("CTN");
                // Builds one TXR document with a single line for sku in the given quantity; refNo
                // and carton stay the same for both calls in one pass.
                object Txr(int qty) => new
                {
                    WarehouseId = wh, DocType = "TXR", ReceivingRefNo = refNo, DocDate = "20261214", OrderDate = "20261214", VendorId = "V1",
                    Details = new[] { new { LineNo = "1", ItemCode = sku, Qty = qty, CtnNumber = carton, SupplierRefNo = "PO1", LineRemark = "" } }
                };

                JObject created = await CallAsync(client, HttpMethod.Post, route, Txr(2));
                // These routes report each document in responseDetail; the first entry must
                // succeed.
                Assert.True((bool)created["responseDetail"][0]["success"], created.ToString());

                // The same order sent again with its own carton numbers, before it is received, updates its line.
                JObject resent = await CallAsync(client, HttpMethod.Post, route, Txr(3));
                Assert.True((bool)resent["responseDetail"][0]["success"], resent.ToString());
                // Exactly one detail under this carton with Qty 3: the resend changed the line
                // from 2 to 3 rather than adding a second line.
                Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_receiving r JOIN a_receiving_detail d ON d.ReceivingId = r.ReceivingId WHERE r.ReceivingRefNo = @refNo AND r.WarehouseId = @warehouseId AND d.CtnNumber = @carton AND d.Qty = 3", new { refNo, warehouseId, carton }));
            }
        }

        [Fact]
        public async Task Goods_receive_note_stock_transit_and_stock_take_are_posted_to_ocean()
        {
            string from = Unique("WH"), to = Unique("WH"), grn = Unique("GRN"), transfer = Unique("TO"), delivery = Unique("DO"), count = Unique("ST");
            long fromId = Warehouse(from), toId = Warehouse(to);
            var a = Sku(Unique("SKU"));
            var b = Sku(Unique("SKU"));
            string vendor = Unique("VEN");
            long vendorId = Insert("a_vendor", new { CompanyId, Code = vendor, Description = vendor, IsActive = 1, CreatedBy = 1 });
            long receiving = Insert("a_receiving", new { WarehouseId = fromId, VendorId = vendorId, ReceivingRefNo = grn, DocType = "PO", IsActive = 1, CreatedBy = 1 });
            long order = Insert("a_order", new { CompanyId, WarehouseId = fromId, DestinationWarehouseId = toId, RefNo = transfer, IsTransfer = 1, IsActive = 1, CreatedBy = 1 });
            long deliveryOrder = Insert("a_delivery_order", new { OrderId = order, DeliveryRefNo = delivery, IsTransfer = 1, IsActive = 1, IssuedDate = System.DateTime.Now, CreatedBy = 1 });
            long stockCount = Insert("a_stock_count", new { CompanyId, WarehouseId = fromId, RefNo = count, Type = "ByItem", IsCompleted = 1, CompletedDate = System.DateTime.Now, IsActive = 1, CreatedBy = 1 });
            // line runs 1 and 2 over the two SKUs. This gives receiving quantities 2 and 4,
            // counted quantities 5 and 6 against a system quantity of 5, and 3 on each order and
            // delivery line.
            int line = 0;
            foreach (var sku in new[] { a, b })
            {
                line++;
                Insert("a_receiving_detail", new { ReceivingId = receiving, LineNo = line, ItemMasterId = sku.Item, ItemUomId = sku.Uom, Qty = line * 2, IsActive = 1, CreatedBy = 1 });
                Insert("a_order_detail", new { OrderId = order, LineNo = line, ItemMasterId = sku.Item, ItemUomId = sku.Uom, Qty = 3, IsActive = 1, CreatedBy = 1 });
                Insert("a_delivery_order_detail", new { DeliveryOrderId = deliveryOrder, ItemMasterId = sku.Item, ItemUomId = sku.Uom, Qty = 3 });
                Insert("a_stock_count_complete", new { StockCountId = stockCount, ItemMasterIdId = sku.Item, ItemUomId = sku.Uom, SystemQty = 5, CountedQty = line + 4, Attempt = 1 });
            }
            HttpClient client = ApiKeyClient();
            const string route = "/api/v1/Ocean/Outbound/Warehouse/";

            // Each Test action posts one document outbound; the checks below read what was kept.
            await CallAsync(client, HttpMethod.Get, route + "TestPostReceivingOrderToSmartApi?ReceivingId=" + receiving);
            await CallAsync(client, HttpMethod.Get, route + "TestPostStockTransitToSmartApi?deliveryOrderId=" + deliveryOrder);
            await CallAsync(client, HttpMethod.Get, route + "TestPostStockTakeToSmartApi?StockCountId=" + stockCount);

            // The note's id is the GRN ref with 001 appended, and every detail line must carry
            // that same id.
            JToken note = await Posted("SupplierGoodsReceiveNoteSimple", "AcSupGoodsReceiveNoteMID", grn + "001");
            Assert.Equal(vendor, (string)note["DocumentHeader"]["AcSupplierID"]);
            // 2.0 and 4.0 are the receiving quantities line * 2, in line order.
            Assert.Equal(new[] { 2.0, 4.0 }, note["DocumentDetails"].Select(x => (double)x["ItemQuantity"]));
            Assert.All(note["DocumentDetails"], x => Assert.Equal(grn + "001", (string)x["AcSupGoodsReceiveNoteMID"]));
            JToken transit = await Posted("StockTransitSimple", "AcStockTransitMID", delivery + "001");
            // The transit must be addressed to the destination warehouse's code.
            Assert.Equal(to, (string)transit["DocumentHeader"]["AcLocationIDTo"]);
            Assert.Equal(2, transit["DocumentDetails"].Count());
            Assert.All(transit["DocumentDetails"], x => Assert.Equal(delivery + "001", (string)x["AcStockTransitMID"]));
            JToken take = await Posted("StockTakeSimple", "AcStockTakeMID", count);
            // ItemQuantityNew carries CountedQty (5 and 6), not SystemQty.
            Assert.Equal(new[] { 5, 6 }, take["DocumentDetails"].Select(x => (int)x["ItemQuantityNew"]));
        }

        [Fact]
        public async Task Rfid_adjustment_of_an_inactive_receipt_marks_neither_the_receipt_nor_its_serials_posted()
        {
            long warehouseId = Warehouse(Unique("WH"));
            var sku = Sku(Unique("SKU"));
            // The receipt itself is inactive, while its line and serial below are active and
            // received; that mismatch is the case under test.
            long receiving = Insert("a_receiving", new { WarehouseId = warehouseId, ReceivingRefNo = Unique("GRN"), DocType = "PO", IsActive = 0, CreatedBy = 1 });
            long detail = Insert("a_receiving_detail", new { ReceivingId = receiving, LineNo = 1, ItemMasterId = sku.Item, ItemUomId = sku.Uom, Qty = 1, IsActive = 1, CreatedBy = 1 });
            // The serial sits in a bin made with receiving: true in the same warehouse.
            long serialId = Serial(Unique("SN"), sku, Bin(Unique("STG"), warehouseId, receiving: true));
            Insert("a_receiving_serial", new { ReceivingDetailId = detail, ReceivingId = receiving, ItemSerialId = serialId, Qty = 1, IsActive = 1, IsReceived = 1, CreatedBy = 1 });

            await CallAsync(ApiKeyClient(), HttpMethod.Get, "/api/v1/Ocean/Outbound/Warehouse/TestPostStockAdjustmentRFIDToSmartApi?Receiving=true&Id=" + receiving);

            // PostedCount stays null and the serial stays unposted, so neither the inactive
            // receipt nor its serial is marked.
            Assert.Null(Scalar("SELECT PostedCount FROM a_receiving WHERE ReceivingId = @receiving", new { receiving }));
            Assert.Equal(0L, Count("SELECT COUNT(*) FROM a_receiving_serial WHERE ReceivingDetailId = @detail AND IsPosted", new { detail }));
        }

        /// <summary>The document the Ocean stand-in keeps whose header field has the value.</summary>
        private static async Task<JToken> Posted(string collection, string headerField, string value)
        {
            // A new HttpClient for each read, disposed when the using block ends.
            using (var ocean = new HttpClient())
            {
                // The collection comes back as a JSON array of the documents kept so far.
                JArray kept = JArray.Parse(await ocean.GetStringAsync("http://127.0.0.1:5102/_stub/" + collection));
                // Single throws when no document, or more than one, has this header value, so a
                // missing post or a duplicate fails the test.
                return kept.Single(x => (string)x["DocumentHeader"][headerField] == value);
            }
        }
    }
}
