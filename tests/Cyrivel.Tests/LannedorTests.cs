using System;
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
            long warehouseKey = random.Next(1000000, int.MaxValue), orderId = random.Next(1000000, int.MaxValue), purchaseId = random.Next(1000000, int.MaxValue);
            string soNo = Unique("SO"), poNo = Unique("PO"), skuA = Unique("SKU"), skuB = Unique("SKU");
            long warehouseId = Warehouse(Unique("WH"));
            Scalar("UPDATE a_warehouse SET IntegrationKey = @warehouseKey WHERE WarehouseId = @warehouseId", new { warehouseKey, warehouseId });
            Sku(skuA);
            Sku(skuB);
            object Row(long id, string sku, int qty) => new { Id = id, OrderRowType = 1, OrderedQuantity = qty, Status = 1, RowStatus = 1, ConversionFactor = 1, Part = new { PartNumber = sku }, Unit = new { Code = "PCS", Description = "PCS" } };
            var rfid = new { Description = "RFID Order" };
            using var monitor = new Recorder(call =>
            {
                string path = call.Target.Split('?')[0];
                if (path.EndsWith("/login"))
                    return (200, "{}", "X-Monitor-SessionId: test-session\r\n");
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
                return answer == null ? (404, "{}", "") : (200, JsonConvert.SerializeObject(answer), "");
            });
            string port = LannedorMonitorErpApi.Port;
            LannedorMonitorErpApi.Port = monitor.Port.ToString();
            try
            {
                JObject synced = await CallAsync(await LoginAsync(), HttpMethod.Post, "/api/v1/lannedor/Sync/sync-orders");

                Assert.True((bool)synced["success"], synced.ToString());
                long order = Convert.ToInt64(Scalar("SELECT OrderId FROM a_order WHERE RefNo = @soNo AND IntegrationKey = @orderId AND WarehouseId = @warehouseId", new { soNo, orderId, warehouseId }));
                Assert.Equal(2L, Count("SELECT COUNT(*) FROM a_order_detail WHERE OrderId = @order AND ((LineNo = 1 AND Qty = 2) OR (LineNo = 2 AND Qty = 3))", new { order }));
                Assert.Equal(2L, Count(@"SELECT COUNT(*) FROM a_picking p JOIN a_picking_detail pd ON pd.PickingId = p.PickingId JOIN a_order_detail d ON d.OrderDetailId = pd.OrderDetailId
                    WHERE p.OrderId = @order AND p.RefNo = @soNo AND d.OrderId = @order AND pd.Qty = d.Qty", new { order, soNo }));
                Assert.Equal(2L, Count(@"SELECT COUNT(*) FROM a_receiving r JOIN a_receiving_detail d ON d.ReceivingId = r.ReceivingId
                    WHERE r.ReceivingRefNo = @poNo AND r.WarehouseId = @warehouseId AND ((d.LineNo = 1 AND d.Qty = 4) OR (d.LineNo = 2 AND d.Qty = 5))", new { poNo, warehouseId }));
                Assert.Equal("2", Scalar("SELECT StringValue FROM a_system_parameter WHERE CompanyId = @CompanyId AND Name = 'LannedorLastEntityChangeLogId'", new { CompanyId }));
            }
            finally
            {
                LannedorMonitorErpApi.Port = port;
            }
        }
    }
}
