using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Cyrivel.Tests
{
    /// <summary>Stock moved between warehouses: transfer reservations pushed in by an outside system.</summary>
    [Collection("Cyrivel")]
    public class TransferTests : JobTest
    {
        public TransferTests(CyrivelFactory factory) : base(factory)
        {
        }

        [Fact]
        public async Task Transfer_reservation_is_created_between_two_warehouses_and_can_then_be_rejected()
        {
            Grant("IntegrationTransfer", "Update");
            string from = Unique("WH"), to = Unique("WH"), sku = Unique("SKU"), refNo = Unique("TR");
            long fromId = Warehouse(from), toId = Warehouse(to);
            Sku(sku);
            HttpClient client = await LoginAsync();

            JObject created = await CallAsync(client, HttpMethod.Post, "/api/v1/Integration/Transfer/CreateReservationOrders", new
            {
                ReservationOrders = new[]
                {
                    new
                    {
                        RefNo = refNo, DocType = "Manual", Entity = "HQ", Warehouse = from, DestinationWarehouse = to,
                        ReservationDetails = new[] { new { ItemMaster = sku, ItemUOM = "PCS", Quantity = 4 } }
                    }
                }
            });
            Assert.True((bool)created["responseDetail"].Single()["success"], created.ToString());
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_order o JOIN a_order_detail d ON d.OrderId = o.OrderId WHERE o.RefNo = @refNo AND o.WarehouseId = @fromId AND o.DestinationWarehouseId = @toId AND o.IsTransfer = 1 AND d.Qty = 4 AND d.ReservedQty = 4 AND d.IsActive = 1",
                new { refNo, fromId, toId }));

            JObject rejected = await CallAsync(client, HttpMethod.Put, "/api/v1/Integration/Transfer/RejectReservationOrders", new
            {
                RejectTransferReservationOrders = new[] { new { RefNo = refNo, RejectRemark = "no stock" } }
            });
            Assert.True((bool)rejected["responseDetail"].Single()["success"], rejected.ToString());
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_order o JOIN a_order_detail d ON d.OrderId = o.OrderId WHERE o.RefNo = @refNo AND o.IsRejected = 1 AND o.RejectedRemark = 'no stock' AND d.IsActive = 0", new { refNo }));
        }
    }
}
