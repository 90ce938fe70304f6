using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Cyrivel.Tests
{
    /// <summary>Receiving jobs: orders come in, serials are received and put away.</summary>
    [Collection("Cyrivel")]
    public class InboundTests : JobTest
    {
        public InboundTests(CyrivelFactory factory) : base(factory)
        {
        }

        [Fact]
        public async Task Receiving_order_doc_is_created_with_its_lines_and_refused_twice()
        {
            Grant("Receiving", "Edit");
            string sku = Unique("SKU"), orderNo = Unique("PO");
            Sku(sku);
            HttpClient client = await LoginAsync();
            var order = new
            {
                OrderNo = orderNo,
                DocType = "Purchase",
                Warehouse = new { Code = "WH01" },
                OrderDetails = new[] { new { ItemMasterCode = sku, ItemUomCode = "PCS", OrderQty = 5 } }
            };

            JObject created = await CallAsync(client, HttpMethod.Post, "/api/v1/Receiving/CreateReceivingOrderDoc", order);
            Assert.True((bool)created["success"], created.ToString());
            Assert.Equal(5m, Scalar("SELECT d.Qty FROM a_receiving r JOIN a_receiving_detail d ON d.ReceivingId = r.ReceivingId WHERE r.ReceivingRefNo = @orderNo AND r.WarehouseId = 1", new { orderNo }));

            JObject again = await CallAsync(client, HttpMethod.Post, "/api/v1/Receiving/CreateReceivingOrderDoc", order);
            Assert.False((bool)again["success"]);
            Assert.Equal(1, Count("SELECT COUNT(*) FROM a_receiving WHERE ReceivingRefNo = @orderNo", new { orderNo }));
        }
    }
}
