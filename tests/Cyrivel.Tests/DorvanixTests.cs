/*
 * Drives the write-off, stock count, transfer order and receiving routes end to end. Each test
 * builds its warehouses, bins, items and serials with the JobTest helpers. It calls routes either
 * as a logged-in user or with an API key client, then checks by SQL what was written. The transfer
 * tests first create the order through the outbound order route. They then add the picking serial
 * and delivery order serial rows that tie a serial to that order, and only then receive it.
 */
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Cyrivel.Tests
{
    /// <summary>Dorvanix jobs.</summary>
    [Collection("Cyrivel")]
    public class DorvanixTests : JobTest
    {
        public DorvanixTests(CyrivelFactory factory) : base(factory)
        {
        }

        [Fact]
        public async Task Write_off_by_epc_makes_an_adjustment_to_zero_and_an_inventory_transaction_for_the_serial()
        {
            // The right is granted before LoginAsync below, so it is in place when the logged-in
            // client calls the route.
            Grant("WriteOff", "Update");
            // The 'Write Off' adjustment type is inserted only when absent, so repeated runs on
            // the same database keep a single such row.
            if (Scalar("SELECT AdjustmentTypeId FROM a_adjustment_type WHERE Code = 'Write Off'") == null)
                Insert("a_adjustment_type", new { Code = "Write Off", Description = "Write Off", ApprovalLevel = 0, IsActive = 1, CreatedBy = 1 });
            string epc = Unique("EPC");
            long warehouseId = Warehouse(Unique("WH"));
            var sku = Sku(Unique("SKU"));
            // The serial is given this EPC, and the write-off request names the serial only by it.
            long serialId = Serial(Unique("SN"), sku, Bin(Unique("BIN"), warehouseId), epc);
            HttpClient client = await LoginAsync();

            JObject written = await CallAsync(client, HttpMethod.Put, "/api/v2/dorvanix/Adjustment/UpdateWriteOff", new { WarehouseId = warehouseId, EpcDetails = new[] { epc } });

            Assert.True((bool)written["success"], written.ToString());
            // Expects one adjustment serial that takes the serial's quantity from 1 to 0 in the
            // requested warehouse.
            Assert.Equal(1L, Count(@"SELECT COUNT(*) FROM a_adjustment a JOIN a_adjustment_serial s ON s.AdjustmentId = a.AdjustmentId
                WHERE a.WarehouseId = @warehouseId AND s.ItemSerialId = @serialId AND s.OriginalQty = 1 AND s.NewQty = 0", new { warehouseId, serialId }));
            // Expects one 'Writeoff' item transaction of total 1 for the item and warehouse, whose
            // detail points at the serial.
            Assert.Equal(1L, Count(@"SELECT COUNT(*) FROM a_item_tran t JOIN a_item_tran_detail d ON d.ItemTranId = t.ItemTranId
                WHERE d.ItemSerialId = @serialId AND t.TranType = 'Writeoff' AND t.TotalQty = 1 AND t.ItemMasterId = @item AND t.TransactionWarehouseId = @warehouseId", new { serialId, item = sku.Item, warehouseId }));
        }

        [Fact]
        public async Task Stock_count_scan_records_each_serial_once_and_a_closed_count_is_refused()
        {
            Grant("StockCount", "Access");
            long warehouseId = Warehouse(Unique("WH"));
            long bin = Bin(Unique("BIN"), warehouseId);
            long serialId = Serial(Unique("SN"), Sku(Unique("SKU")), bin);
            // The stock count starts open; it is closed only by the UPDATE further down.
            long countId = Insert("a_stock_count", new { WarehouseId = warehouseId, RefNo = Unique("SC"), IsActive = 1, CreatedBy = 1 });
            HttpClient client = await LoginAsync();
            // The same request object is sent twice, so both calls scan exactly the same serial.
            var scan = new { StockCountId = countId, WarehouseId = warehouseId, EpcDetails = new[] { serialId.ToString() } };

            JObject first = await CallAsync(client, HttpMethod.Put, "/api/v2/dorvanix/StockCount/UpdateStockCount", scan);
            JObject again = await CallAsync(client, HttpMethod.Put, "/api/v2/dorvanix/StockCount/UpdateStockCount", scan);
            Assert.True((bool)first["success"] && (bool)again["success"], first.ToString() + again);
            // Both calls succeed, yet a single entry with Count 1 remains: the repeated scan
            // neither added a row nor raised the count.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_stock_count_entry WHERE StockCountId = @countId AND ItemSerialId = @serialId AND BinId = @bin AND Count = 1 AND IsRFID = 1 AND ScannedBy = 1", new { countId, serialId, bin }));

            // Scalar is used here only to run the UPDATE that closes the count.
            Scalar("UPDATE a_stock_count SET IsCompleted = 1, CompletedDate = NOW() WHERE StockCountId = @countId", new { countId });
            JObject closed = await CallAsync(client, HttpMethod.Put, "/api/v2/dorvanix/StockCount/UpdateStockCount", scan);
            // Once the count is closed, the same scan is answered with success false.
            Assert.False((bool)closed["success"]);
        }

        [Fact]
        public async Task Dc_transfer_receiving_matches_the_sap_line_number_of_the_transfer_order_and_receives_its_serial_at_the_destination()
        {
            string orderNo = Unique("STO"), from = Unique("WH"), to = Unique("WH"), code = Unique("SKU"), epc = Unique("EPC");
            long fromId = Warehouse(from), toId = Warehouse(to);
            long staging = Bin(Unique("RCV"), toId, receiving: true);
            var sku = Sku(code);
            // Creating the order through its route also makes the picking and delivery order rows.
            // The queries below find those rows by the order number.
            JObject created = await CallAsync(ApiKeyClient(), HttpMethod.Post, "/api/v1/dorvanix/sap/Outbound/PostSTORPODO",
                new { OrderNumber = orderNo, OrderType = "STO", SupplyingSite = from, ReceivingSite = to, DocumentDate = "20261214", Details = new[] { new { OrderLineNumber = "10", Qty = 1, Sku = code } } });
            Assert.True((bool)created["responseDetail"][0]["success"], created.ToString());
            // The serial sits in a bin of the supplying warehouse with its received, picked,
            // issued and transit flags set.
            long serialId = Insert("a_item_serial", new { Serial = epc, EncodedEPC = epc, ItemMasterId = sku.Item, ItemUomId = sku.Uom, BinId = Bin(Unique("BIN"), fromId), Qty = 1, IsActive = 1, IsReceived = 1, IsPicked = 1, IsIssued = 1, IsTransferTransit = 1, CreatedBy = 1, EntityId = 1 });
            long pickingSerial = Insert("a_picking_serial", new { PickingDetailId = Scalar("SELECT pd.PickingDetailId FROM a_picking_detail pd JOIN a_picking p ON p.PickingId = pd.PickingId WHERE p.RefNo = @orderNo", new { orderNo }), ItemSerialId = serialId, Qty = 1, IsActive = 1, IsPicked = 1, CreatedBy = 1 });
            Insert("a_delivery_order_serial", new { DeliveryOrderDetailId = Scalar("SELECT dd.DeliveryOrderDetailId FROM a_delivery_order_detail dd JOIN a_delivery_order d ON d.DeliveryOrderId = dd.DeliveryOrderId WHERE d.DeliveryRefNo = @orderNo", new { orderNo }), PickingSerialId = pickingSerial, ItemSerialId = serialId });

            // ExternLineNo '10' has to match the OrderLineNumber given when the order was created.
            JObject received = await CallAsync(ApiKeyClient(), HttpMethod.Post, "/api/v1/Dorvanix/Dc/Inbound/RDOReceiving",
                new { CyrivelReferenceNumber = orderNo, ExternRDOKey = Unique("RDO"), StorerKey = to, Details = new[] { new { CartonId = "C1", EPC = epc, ExternLineNo = "10" } } });

            Assert.True((bool)received["responseDetail"][0]["success"], received.ToString());
            // The serial is expected in the receiving bin of the destination warehouse, with its
            // transit flag cleared.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_item_serial WHERE ItemSerialId = @serialId AND BinId = @staging AND IsReceived = 1 AND IsTransferTransit = 0", new { serialId, staging }));
        }

        [Fact]
        public async Task Dc_transfer_receiving_writes_the_received_delivery_order_its_line_and_serial_the_wrong_order_serial_and_the_discrepancies()
        {
            // epc will be on the delivery order; extra is a serial of the same item that will not
            // be.
            string orderNo = Unique("STO"), from = Unique("WH"), to = Unique("WH"), code = Unique("SKU"), epc = Unique("EPC"), extra = Unique("EPC");
            long fromId = Warehouse(from), toId = Warehouse(to), fromBin = Bin(Unique("BIN"), fromId);
            Bin(Unique("RCV"), toId, receiving: true);
            var sku = Sku(code, "EA");
            // The order line asks for 3, but only two serials are put on the delivery order below.
            JObject created = await CallAsync(ApiKeyClient(), HttpMethod.Post, "/api/v1/dorvanix/sap/Outbound/PostSTORPODO",
                new { OrderNumber = orderNo, OrderType = "STO", SupplyingSite = from, ReceivingSite = to, DocumentDate = "20261214", Details = new[] { new { OrderLineNumber = "10", Qty = 3, Sku = code } } });
            Assert.True((bool)created["responseDetail"][0]["success"], created.ToString());
            object pickingDetail = Scalar("SELECT pd.PickingDetailId FROM a_picking_detail pd JOIN a_picking p ON p.PickingId = pd.PickingId WHERE p.RefNo = @orderNo", new { orderNo });
            object doDetail = Scalar("SELECT dd.DeliveryOrderDetailId FROM a_delivery_order_detail dd JOIN a_delivery_order d ON d.DeliveryOrderId = dd.DeliveryOrderId WHERE d.DeliveryRefNo = @orderNo", new { orderNo });
            // For each serial, the inner Insert makes the picking serial first, and its id goes
            // into the delivery order serial. ToArray runs all these inserts now, before the
            // receiving call, rather than whenever doSerials is first read.
            long[] doSerials = new[] { Serial(epc, sku, fromBin), Serial(Unique("EPC"), sku, fromBin) }.Select(serialId => Insert("a_delivery_order_serial", new { DeliveryOrderDetailId = doDetail, ItemSerialId = serialId,
                PickingSerialId = Insert("a_picking_serial", new { PickingDetailId = pickingDetail, ItemSerialId = serialId, Qty = 1, IsActive = 1, IsPicked = 1, CreatedBy = 1 }) })).ToArray();
            long extraId = Serial(extra, sku, fromBin);

            // Only epc and extra are scanned; the second delivery order serial is left unscanned.
            JObject received = await CallAsync(ApiKeyClient(), HttpMethod.Post, "/api/v1/Dorvanix/Dc/Inbound/RDOReceiving",
                new { CyrivelReferenceNumber = orderNo, ExternRDOKey = Unique("RDO"), StorerKey = to, Details = new[] { new { CartonId = "C1", EPC = epc, ExternLineNo = "10" }, new { CartonId = "C1", EPC = extra, ExternLineNo = "10" } } });

            Assert.True((bool)received["responseDetail"][0]["success"], received.ToString());
            // ReceivedQty 2 counts both scanned serials, the wrong one included, against the
            // line's unit.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_delivery_order d JOIN a_delivery_order_detail dd ON dd.DeliveryOrderId = d.DeliveryOrderId WHERE d.DeliveryRefNo = @orderNo AND d.IsReceived = 1 AND d.ReceivedBy IS NOT NULL AND dd.ReceivedQty = 2 AND dd.ItemUomId = @uom", new { orderNo, uom = sku.Uom }));
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_delivery_order_serial WHERE DeliveryOrderSerialId = @id AND IsReceived = 1", new { id = doSerials[0] }));
            // The serial that was on the order but never scanned gets the 'Item Processed
            // Elsewhere' discrepancy.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_discrepancy_log WHERE DeliveryOrderSerialId = @id AND Description = 'Item Processed Elsewhere'", new { id = doSerials[1] }));
            // No picking serial was inserted for extra above. So the route itself must have
            // written one flagged IsReceivedInvalid, plus a received delivery order serial under
            // the same line that carries the 'Item Received in Wrong Order' discrepancy.
            Assert.Equal(1L, Count(@"SELECT COUNT(*) FROM a_picking_serial ps JOIN a_delivery_order_serial ds ON ds.PickingSerialId = ps.PickingSerialId AND ds.IsReceived = 1 AND ds.DeliveryOrderDetailId = @doDetail
                JOIN a_discrepancy_log l ON l.DeliveryOrderSerialId = ds.DeliveryOrderSerialId AND l.Description = 'Item Received in Wrong Order' WHERE ps.ItemSerialId = @extraId AND ps.IsReceivedInvalid = 1", new { doDetail, extraId }));
        }

        [Fact]
        public async Task Dc_receiving_answers_an_unknown_epc_and_a_request_without_details_as_errors_and_leaves_the_po_unreceived()
        {
            string poNumber = Unique("PO"), wh = Unique("WH");
            long warehouseId = Warehouse(wh);
            Bin(Unique("RCV"), warehouseId, receiving: true);
            var sku = Sku(Unique("SKU"));
            long poId = Insert("a_receiving", new { CompanyId, WarehouseId = warehouseId, ReceivingRefNo = poNumber, DocType = "PO", IsActive = 1, CreatedBy = 1 });
            // The PO line is numbered 10 to match ExternLineNo below, so the first request can
            // only fail on its EPC, which no serial carries.
            Insert("a_receiving_detail", new { ReceivingId = poId, LineNo = 10, ItemMasterId = sku.Item, ItemUomId = sku.Uom, Qty = 1, IsActive = 1, CreatedBy = 1 });

            // Two requests are sent: one with an unknown EPC, and one with no Details at all.
            foreach (object request in new object[] { new { ExternPOKey = poNumber, StorerKey = wh, Details = new[] { new { CartonId = "C1", EPC = Unique("EPC"), ExternLineNo = "10" } } }, new { ExternPOKey = poNumber, StorerKey = wh } })
            {
                HttpResponseMessage answer = await ApiKeyClient().PostAsync("/api/v1/Dorvanix/Dc/Inbound/Receiving", Json(request));
                // The body is parsed directly, and only the first responseDetail's success flag is
                // checked.
                Assert.False((bool)JObject.Parse(await answer.Content.ReadAsStringAsync())["responseDetail"][0]["success"]);
            }
            // Neither failed request may mark the PO as received.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_receiving WHERE ReceivingId = @poId AND IsReceived = 0", new { poId }));
        }

        [Fact]
        public async Task Transfer_order_from_a_site_new_to_the_system_with_blank_sap_fields_makes_its_warehouse()
        {
            string orderNo = Unique("STO"), site = Unique("ST"), to = Unique("WH"), code = Unique("SKU");
            Warehouse(to);
            Sku(code);
            // Only the supplying site is new; the receiving warehouse and the item were made
            // above. The site is first posted to a local HTTP service, and that post has to
            // succeed.
            using (var sap = new HttpClient())
                Assert.True((await sap.PostAsync("http://127.0.0.1:5108/_stub/Sites", Json(new { Site = site, Site_code = site, Name = site, Store_type = "01", Store_brand = "AB" }))).IsSuccessStatusCode);

            JObject created = await CallAsync(ApiKeyClient(), HttpMethod.Post, "/api/v1/dorvanix/sap/Outbound/PostSTORPODO",
                new { OrderNumber = orderNo, OrderType = "STO", SupplyingSite = site, ReceivingSite = to, DocumentDate = "20261214", Details = new[] { new { OrderLineNumber = "10", Qty = 1, Sku = code } } });

            Assert.True((bool)created["responseDetail"][0]["success"], created.ToString());
            // The order must be saved under a warehouse whose Code is the new site, a warehouse
            // that did not exist before the order was posted.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_order o JOIN a_warehouse w ON w.WarehouseId = o.WarehouseId WHERE o.RefNo = @orderNo AND w.Code = @site", new { orderNo, site }));
        }
    }
}
