/*
 * Drives the Lannedor sync and posting routes against a Recorder, a local HTTP server whose port
 * replaces LannedorMonitorErpApi.Port for one test and is put back in a finally block. Each
 * Recorder handler routes on the request path with the query string cut off. It answers the login
 * call with a session id header and the paths the test needs, and gives 404 for any other path.
 * Keys on the ERP side are drawn at random above one million so rows from earlier runs do not
 * match. The tests then check the rows the sync wrote, or the request bodies the Recorder kept in
 * Calls.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Cyrivel.Core.V1.Logics.Integration.Lannedor;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Cyrivel.Tests
{
    /// <summary>Lannedor: orders of the Monitor ERP brought in by sync-orders.</summary>
    [Collection("Cyrivel")]
    public class LannedorTests : JobTest
    {
        public LannedorTests(CyrivelFactory factory) : base(factory)
        {
        }

        [Fact]
        public async Task Sync_orders_creates_the_new_customer_order_with_its_lines_and_picking_and_the_new_purchase_order_as_a_receiving_with_its_lines()
        {
            var random = new Random();
            // Random.Next excludes its upper bound, so each key lies from 1000000 to int.MaxValue
            // - 1.
            long warehouseKey = random.Next(1000000, int.MaxValue), orderId = random.Next(1000000, int.MaxValue), purchaseId = random.Next(1000000, int.MaxValue);
            string soNo = Unique("SO"), poNo = Unique("PO"), skuA = Unique("SKU"), skuB = Unique("SKU");
            long warehouseId = Warehouse(Unique("WH"));
            // The orders in the answer carry warehouseKey as their WarehouseId; this
            // IntegrationKey is how they are expected to land in warehouseId.
            Scalar("UPDATE a_warehouse SET IntegrationKey = @warehouseKey WHERE WarehouseId = @warehouseId", new { warehouseKey, warehouseId });
            Sku(skuA);
            Sku(skuB);
            // Builds one order row whose Id is the line's ERP id and whose Part.PartNumber names
            // one of the SKUs made above. The asserts expect LineNo to follow the rows' order in
            // the answer.
            object Row(long id, string sku, int qty) => new { Id = id, OrderRowType = 1, OrderedQuantity = qty, Status = 1, RowStatus = 1, ConversionFactor = 1, Part = new { PartNumber = sku }, Unit = new { Code = "PCS", Description = "PCS" } };
            var rfid = new { Description = "RFID Order" };
            using var monitor = new Recorder(call =>
            {
                // Split('?')[0] drops the query string, so the same answer is given whatever
                // filter the sync sends.
                string path = call.Target.Split('?')[0];
                if (path.EndsWith("/login"))
                    return (200, "{}", "X-Monitor-SessionId: test-session\r\n");
                // Two change-log entries, ids 1 and 2, carry orderId and purchaseId as their
                // EntityIds. The row lists then give two lines each: quantities 2 and 3 for the
                // customer order and 4 and 5 for the purchase order.
                object answer = path.EndsWith("/EntityChangeLogs") ? new object[]
                    {
                        new { Id = 1, EntityTypeId = "9a008bab-1814-43ec-afa5-4e42a5c3b36c", EntityId = orderId },
                        new { Id = 2, EntityTypeId = "3a8dd78d-902d-4e50-8de6-c0aee4ce582e", EntityId = purchaseId }
                    }
                    : path.EndsWith("/CustomerOrders/" + orderId) ? new { Id = orderId, OrderNumber = soNo, OrderType = rfid, Status = 1, LifeCycleState = 1, WarehouseId = warehouseKey, CustomerId = 0 }
                    : path.EndsWith("/CustomerOrderRows") ? new[] { Row(orderId + 1, skuA, 2), Row(orderId + 2, skuB, 3) }
                    : path.EndsWith("/PurchaseOrders/" + purchaseId) ? new { Id = purchaseId, OrderNumber = poNo, OrderType = rfid, Status = 1, WarehouseId = warehouseKey, OrderDate = DateTimeOffset.Now, BusinessContactId = 0, OurReferenceName = "CTN" }
                    : path.EndsWith("/PurchaseOrderRows") ? new[] { Row(purchaseId + 1, skuA, 4), Row(purchaseId + 2, skuB, 5) }
                    : null;
                // Unmatched paths get 404 with an empty JSON object.
                return answer == null ? (404, "{}", "") : (200, JsonConvert.SerializeObject(answer), "");
            });
            // Port is static, so the old value is kept and restored in finally; otherwise later
            // tests would call this Recorder's port after it is disposed.
            string port = LannedorMonitorErpApi.Port;
            LannedorMonitorErpApi.Port = monitor.Port.ToString();
            try
            {
                JObject synced = await CallAsync(await LoginAsync(), HttpMethod.Post, "/api/v1/lannedor/Sync/sync-orders");

                Assert.True((bool)synced["success"], synced.ToString());
                // The order must exist under the ERP order number, with the ERP id as
                // IntegrationKey, in the warehouse mapped from warehouseKey.
                long order = Convert.ToInt64(Scalar("SELECT OrderId FROM a_order WHERE RefNo = @soNo AND IntegrationKey = @orderId AND WarehouseId = @warehouseId", new { soNo, orderId, warehouseId }));
                Assert.Equal(2L, Count("SELECT COUNT(*) FROM a_order_detail WHERE OrderId = @order AND ((LineNo = 1 AND Qty = 2) OR (LineNo = 2 AND Qty = 3))", new { order }));
                // The picking must hold one detail per order line, each at that line's quantity (2
                // and 3), so the count is two.
                Assert.Equal(2L, Count(@"SELECT COUNT(*) FROM a_picking p JOIN a_picking_detail pd ON pd.PickingId = p.PickingId JOIN a_order_detail d ON d.OrderDetailId = pd.OrderDetailId
                    WHERE p.OrderId = @order AND p.RefNo = @soNo AND d.OrderId = @order AND pd.Qty = d.Qty", new { order, soNo }));
                Assert.Equal(2L, Count(@"SELECT COUNT(*) FROM a_receiving r JOIN a_receiving_detail d ON d.ReceivingId = r.ReceivingId
                    WHERE r.ReceivingRefNo = @poNo AND r.WarehouseId = @warehouseId AND ((d.LineNo = 1 AND d.Qty = 4) OR (d.LineNo = 2 AND d.Qty = 5))", new { poNo, warehouseId }));
                // The stored parameter must be 2, the id of the last change-log entry answered.
                Assert.Equal("2", Scalar("SELECT StringValue FROM a_system_parameter WHERE CompanyId = @CompanyId AND Name = 'LannedorLastEntityChangeLogId'", new { CompanyId }));
            }
            finally
            {
                LannedorMonitorErpApi.Port = port;
            }
        }

        [Fact]
        public async Task Sync_orders_adds_the_purchase_order_rows_to_its_receiving_that_had_no_lines_yet()
        {
            var random = new Random();
            // vendorKey ties the purchase order's BusinessContactId to the vendor inserted below.
            long warehouseKey = random.Next(1000000, int.MaxValue), purchaseId = random.Next(1000000, int.MaxValue), vendorKey = random.Next(1000000, int.MaxValue);
            string poNo = Unique("PO"), sku = Unique("SKU");
            long warehouseId = Warehouse(Unique("WH"));
            Scalar("UPDATE a_warehouse SET IntegrationKey = @warehouseKey WHERE WarehouseId = @warehouseId", new { warehouseKey, warehouseId });
            Sku(sku);
            Insert("a_vendor", new { CompanyId, Code = Unique("V"), Description = "vendor", IsActive = 1, CreatedBy = 1, IntegrationKey = vendorKey });
            // The handler closes over withRows, so setting it between the two syncs changes what
            // PurchaseOrderRows answers without a new Recorder.
            bool withRows = false;
            HttpClient client = await LoginAsync();
            using var monitor = new Recorder(call =>
            {
                string path = call.Target.Split('?')[0];
                if (path.EndsWith("/login"))
                    return (200, "{}", "X-Monitor-SessionId: test-session\r\n");
                // The change log names only the purchase order. Since the query string is ignored,
                // the same entry is answered again on the second sync.
                object answer = path.EndsWith("/EntityChangeLogs") ? new object[] { new { Id = 2, EntityTypeId = "3a8dd78d-902d-4e50-8de6-c0aee4ce582e", EntityId = purchaseId } }
                    : path.EndsWith("/PurchaseOrders/" + purchaseId) ? new { Id = purchaseId, OrderNumber = poNo, OrderType = new { Description = "RFID Order" }, Status = 1, WarehouseId = warehouseKey, OrderDate = DateTimeOffset.Now, BusinessContactId = vendorKey, OurReferenceName = "CTN" }
                    : path.EndsWith("/PurchaseOrderRows") ? (withRows ? new object[] { new { Id = purchaseId + 1, OrderRowType = 1, OrderedQuantity = 4, Status = 1, RowStatus = 1, ConversionFactor = 1, Part = new { PartNumber = sku }, Unit = new { Code = "PCS", Description = "PCS" } } } : new object[0])
                    : null;
                return answer == null ? (404, "{}", "") : (200, JsonConvert.SerializeObject(answer), "");
            });
            string port = LannedorMonitorErpApi.Port;
            LannedorMonitorErpApi.Port = monitor.Port.ToString();
            try
            {
                // On the first sync, PurchaseOrderRows answers with an empty array, so the
                // receiving is made with no lines.
                await CallAsync(client, HttpMethod.Post, "/api/v1/lannedor/Sync/sync-orders");
                long receiving = Convert.ToInt64(Scalar("SELECT ReceivingId FROM a_receiving WHERE ReceivingRefNo = @poNo AND IntegrationKey = @purchaseId", new { poNo, purchaseId }));
                Assert.Equal(0L, Count("SELECT COUNT(*) FROM a_receiving_detail WHERE ReceivingId = @receiving", new { receiving }));

                withRows = true;
                await CallAsync(client, HttpMethod.Post, "/api/v1/lannedor/Sync/sync-orders");

                // After the second sync exactly one line exists: LineNo 1, Qty 4, and the ERP row
                // id purchaseId + 1 as its IntegrationKey.
                Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_receiving_detail WHERE ReceivingId = @receiving AND LineNo = 1 AND Qty = 4 AND IntegrationKey = @key", new { receiving, key = purchaseId + 1 }));
            }
            finally
            {
                LannedorMonitorErpApi.Port = port;
            }
        }

        [Fact]
        public async Task Post_adjustment_withdraws_only_active_serials_and_keeps_the_part_the_erp_accepted_posted_when_it_rejects_the_next()
        {
            var random = new Random();
            long warehouseKey = random.Next(1000000, int.MaxValue), partA = random.Next(1000000, int.MaxValue), partB = random.Next(1000000, int.MaxValue);
            long warehouseId = Warehouse(Unique("WH")), bin = Bin(Unique("B"), warehouseId);
            Scalar("UPDATE a_warehouse SET IntegrationKey = @warehouseKey WHERE WarehouseId = @warehouseId", new { warehouseKey, warehouseId });
            var skuA = Sku(Unique("SKU"));
            var skuB = Sku(Unique("SKU"));
            // IF gives skuA's item master partA and skuB's partB in one update; these are the
            // PartIds the withdrawals carry.
            Scalar("UPDATE a_item_master SET IntegrationKey = IF(ItemMasterId = @a, @partA, @partB) WHERE ItemMasterId IN (@a, @b)", new { a = skuA.Item, b = skuB.Item, partA, partB });
            long type = Insert("a_adjustment_type", new { Code = Unique("AT"), Description = "out", IsAdjustIn = 0, IsActive = 1, CreatedBy = 1, IntegrationKey = 5 });
            long adjustment = Insert("a_adjustment", new { WarehouseId = warehouseId, AdjustmentTypeId = type, RefNo = Unique("ADJ"), IsActive = 1, IsApproved = 1, CreatedBy = 1 });
            long postedA = Insert("a_adjustment_serial", new { AdjustmentId = adjustment, LineNo = 1, ItemSerialId = Serial(Unique("S"), skuA, bin), QtyToAdjust = 1, IsActive = 1, CreatedBy = 1 });
            Insert("a_adjustment_serial", new { AdjustmentId = adjustment, LineNo = 2, ItemSerialId = Serial(Unique("S"), skuA, bin), QtyToAdjust = 1, IsActive = 0, CreatedBy = 1 });
            Insert("a_adjustment_serial", new { AdjustmentId = adjustment, LineNo = 3, ItemSerialId = Serial(Unique("S"), skuB, bin), QtyToAdjust = 1, IsActive = 1, CreatedBy = 1 });
            HttpClient client = await LoginAsync();
            using var monitor = new Recorder(call =>
            {
                string path = call.Target.Split('?')[0];
                if (path.EndsWith("/login"))
                    return (200, "{}", "X-Monitor-SessionId: test-session\r\n");
                if (path.EndsWith("/PartLocations"))
                    return (200, JsonConvert.SerializeObject(new[] { new { Id = 7, WarehouseId = warehouseKey, Name = "L", Balance = 100 } }), "");
                if (path.EndsWith("/UnplannedWithdrawal"))
                    return (long)JObject.Parse(call.Body)["PartId"] == partB ? (400, "{\"Message\":\"rejected\"}", "") : (200, "{}", "");
                return (404, "{}", "");
            });
            string port = LannedorMonitorErpApi.Port;
            LannedorMonitorErpApi.Port = monitor.Port.ToString();
            try
            {
                HttpResponseMessage answer = await client.PostAsync("/api/v1/lannedor/Sync/post-adjustment?id=" + adjustment, null);

                // The ERP's refusal reaches the caller as 400.
                Assert.Equal(400, (int)answer.StatusCode);
                // Single fails if partA was withdrawn in two calls or in none, which is how the
                // inactive line is shown to be left out.
                var sentA = monitor.Calls.Where(c => c.Target.Contains("/UnplannedWithdrawal")).Select(c => JObject.Parse(c.Body)).Single(b => (long)b["PartId"] == partA);
                Assert.Equal(1m, (decimal)sentA["Quantity"]);
                Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_adjustment_serial WHERE AdjustmentSerialId = @postedA AND IsPosted", new { postedA }));
            }
            finally
            {
                LannedorMonitorErpApi.Port = port;
            }
        }

        [Fact]
        public async Task Post_report_deliveries_draws_two_order_rows_of_one_part_from_what_is_left_at_each_location()
        {
            var random = new Random();
            long warehouseKey = random.Next(1000000, int.MaxValue), part = random.Next(1000000, int.MaxValue);
            long warehouseId = Warehouse(Unique("WH")), bin = Bin(Unique("B"), warehouseId);
            Scalar("UPDATE a_warehouse SET IntegrationKey = @warehouseKey WHERE WarehouseId = @warehouseId", new { warehouseKey, warehouseId });
            var sku = Sku(Unique("SKU"));
            Scalar("UPDATE a_item_master SET IntegrationKey = @part WHERE ItemMasterId = @item", new { part, item = sku.Item });
            string deliveryNo = Unique("DO");
            long order = Insert("a_order", new { CompanyId, WarehouseId = warehouseId, RefNo = Unique("SO"), IsActive = 1, IsPicked = 1, CreatedBy = 1 });
            long picking = Insert("a_picking", new { WarehouseId = warehouseId, OrderId = order, RefNo = Unique("PK"), IsActive = 1, IsPicked = 1, CreatedBy = 1 });
            long delivery = Insert("a_delivery_order", new { OrderId = order, DeliveryRefNo = deliveryNo, DeliveredDate = DateTime.Now, IsActive = 1, CreatedBy = 1 });
            // Two order rows of the same part, each of Qty 2, fully picked and delivered through
            // its own serial; each row's IntegrationKey is part + row, so part + 1 and part + 2.
            for (int row = 1; row <= 2; row++)
            {
                long orderDetail = Insert("a_order_detail", new { OrderId = order, LineNo = row, ItemMasterId = sku.Item, ItemUomId = sku.Uom, Qty = 2, PickedQty = 2, IsActive = 1, CreatedBy = 1, IntegrationKey = part + row });
                long pickingDetail = Insert("a_picking_detail", new { PickingId = picking, OrderDetailId = orderDetail, Qty = 2, PickedQty = 2, IsActive = 1, CreatedBy = 1 });
                long deliveryDetail = Insert("a_delivery_order_detail", new { DeliveryOrderId = delivery, ItemMasterId = sku.Item, ItemUomId = sku.Uom, Qty = 2 });
                long serial = Serial(Unique("S"), sku, bin);
                long pickingSerial = Insert("a_picking_serial", new { PickingDetailId = pickingDetail, ItemSerialId = serial, Qty = 2, IsActive = 1, IsPicked = 1, CreatedBy = 1 });
                Insert("a_delivery_order_serial", new { DeliveryOrderDetailId = deliveryDetail, PickingSerialId = pickingSerial, ItemSerialId = serial });
            }
            HttpClient client = await LoginAsync();
            using var monitor = new Recorder(call =>
            {
                string path = call.Target.Split('?')[0];
                if (path.EndsWith("/login"))
                    return (200, "{}", "X-Monitor-SessionId: test-session\r\n");
                if (path.EndsWith("/PartLocations"))
                    return (200, JsonConvert.SerializeObject(new[] { new { Id = 1, Balance = 3 }, new { Id = 2, Balance = 5 } }), "");
                if (path.EndsWith("/ReportDeliveries"))
                    return (200, "{\"CustomerOrderInvoiceIds\":[0]}", "");
                return (404, "{}", "");
            });
            string port = LannedorMonitorErpApi.Port;
            LannedorMonitorErpApi.Port = monitor.Port.ToString();
            try
            {
                await CallAsync(client, HttpMethod.Post, "/api/v1/lannedor/Sync/post-report-deliveries", new { RefNo = deliveryNo });

                // Worked through: row 1 needs 2 and takes 2 from location 1, leaving 1 there. Row
                // 2 needs 2, so it takes the 1 left at location 1 and 1 from location 2. Summed
                // over both rows, that is 3 from location 1 and 1 from location 2. If each row
                // drew on the full balances, location 1 would show 4.
                var locations = JObject.Parse(monitor.Calls.Single(c => c.Target.Contains("/ReportDeliveries")).Body)["Rows"].SelectMany(r => r["Locations"]).ToList();
                Assert.Equal(3m, locations.Where(l => (long)l["PartLocationId"] == 1).Sum(l => (decimal)l["Quantity"]));
                Assert.Equal(1m, locations.Where(l => (long)l["PartLocationId"] == 2).Sum(l => (decimal)l["Quantity"]));
            }
            finally
            {
                LannedorMonitorErpApi.Port = port;
            }
        }
    }
}
